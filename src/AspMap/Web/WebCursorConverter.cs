using System;
using System.ComponentModel;

namespace AspMap.Web
{
    /// <summary>
    /// Offers the standard CSS cursor names for the Cursor properties; other values (e.g. url(...))
    /// may be typed in.
    /// </summary>
    public class WebCursorConverter : StringConverter
    {
        private static readonly string[] s_cursors = new string[]
        {
            "auto", "default", "crosshair", "pointer", "move", "text", "wait", "help", "progress",
            "not-allowed", "e-resize", "ne-resize", "nw-resize", "n-resize", "se-resize",
            "sw-resize", "s-resize", "w-resize"
        };

        public override bool GetStandardValuesSupported(ITypeDescriptorContext context)
        {
            return true;
        }

        public override bool GetStandardValuesExclusive(ITypeDescriptorContext context)
        {
            return false;
        }

        public override StandardValuesCollection GetStandardValues(ITypeDescriptorContext context)
        {
            return new StandardValuesCollection(s_cursors);
        }
    }
}
