using System;
using System.ComponentModel;
using System.Web.UI.Design;

namespace AspMap.Web
{
    /// <summary>
    /// Designer of the Map control: puts the control in design mode, where it renders a placeholder
    /// box, and registers MapImageHandler.axd in the project's web.config.
    /// </summary>
    public class MapControlDesigner : ControlDesigner
    {
        public override void Initialize(IComponent component)
        {
            Map map = component as Map;
            if (map != null)
            {
                map.m_designMode = true;
            }
            base.Initialize(component);
            if (component.Site != null)
            {
                MapEnv.SetProjectDir(component.Site);
                MapEnv.RegisterImageHandler(component.Site);
            }
        }

        public override bool AllowResize
        {
            get { return true; }
        }
    }
}
