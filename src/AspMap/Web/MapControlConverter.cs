/*
 * Limits a control-ID property at design time to Map controls: FilterControl keeps a control
 * exactly when it is a Map, which is how MapToolButton.Map offers only maps through its
 * TypeConverter attribute.
 */
using System.ComponentModel;
using System.Web.UI;
using System.Drawing.Design;
using System.Windows.Forms.Design;
using System.Web.UI.Design;
using System.Web.UI.WebControls;
using System.Windows.Forms.Design.Behavior;
using System.Windows.Forms;
using System.Security.Permissions;
using System.ComponentModel.Design;


namespace AspMap.Web
{
	[EditorBrowsableAttribute(EditorBrowsableState.Never)]
	[Browsable(false)]
	public class MapControlConverter : System.Web.UI.WebControls.ControlIDConverter
	{
		protected override bool FilterControl(System.Web.UI.Control serverControl)
		{
			if (serverControl as Map == null)		
				return false;
			else		
				return true;		
		}
	}
}
