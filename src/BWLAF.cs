/*
 * Reads look-and-feel settings from the "LAF" configuration: title, icon, logo, toolbar item size
 * and colors, default window bounds and state, and named field texts. Most accessors look up a
 * path under "dialog" and return the caller's or a built-in default when it is absent. The brush
 * helpers share createBackgroundBrush, which picks a gradient or a solid fill from an item's
 * background settings.
 */
using System;
using System.Drawing;
using JalnoVio.Properties;
using BWSmartClientCore;


namespace JalnoVio
{
    /// <summary>
    /// Summary description for BWLookAndFeel.
    /// </summary>
    public class BWLAF
    {
        public static BWXmlConfig Default = BWXmlConfig.getConfig("LAF", false,
            delegate(BWXmlConfig c){
            });

        #region Allgemeines LookAndFeel
        
        public static bool UseSystemColors
        {
            // Defaults to true when the setting is absent.
            get { return Default.getValue(true, "dialog", "toolstrip", "system");}
        }

        public static Icon getIcon(Icon def)
        {
           return BWXmlConfigUtils.getIcon(Default, def, "dialog", "icon");
        }
        
        public static String getDefaultTitle()
        {
            return Default.getValue("IxsaLix XA: SmartClient", "dialog", "title", "text");
        }
        
        public static Image getSysLogo()
        {
            return BWXmlConfigUtils.getImage(Default, null, "dialog", "logo");
        }
        
        public static int getToolStripItemSize()
        {
            return Default.getValue(24, "dialog", "toolstrip", "itemsize");
        }

        public static Rectangle getDefaultDlgBounds()
        {
            // Falls back to the window bounds stored in the application settings.
            return Default.getValue(Settings.Default.MainDlgBounds, "dialog", "defaultbounds");
        }

        public static System.Windows.Forms.FormWindowState getDefaultDlgState()
        {
            return Default.getValue(System.Windows.Forms.FormWindowState.Normal, "dialog", "defaultstate");
        }
        
        public static Version getDlgVersion()
        {
            // With no setting this yields version 0.0; a configured text that is not in version
            // form makes the Version constructor throw.
            return new Version(Default.getValue("0.0", "dialog", "version"));
        }
        
        /// <summary>
        /// A gradient is used only when both c0 and c1 are set to colors other than Transparent; if
        /// either is missing, the solid background color is used, or SystemColors.MenuBar when that
        /// is absent too. Example: item "toolstrip" with only c0 set gives a solid brush. The
        /// caller owns the returned brush and should dispose it.
        /// </summary>
        public static Brush createBackgroundBrush(String item, int width, int height, int angle)
        {
            var c0 = Default.getColor(Color.Transparent,  "dialog", item, "background", "brush", "c0");
            var c1 = Default.getColor(Color.Transparent, "dialog", item, "background", "brush", "c1");
            if (c0 != Color.Transparent && c1 != Color.Transparent ) {
                // The gradient spans a rectangle from the origin with the given width and height,
                // at the given angle in degrees.
                return new System.Drawing.Drawing2D.LinearGradientBrush(new Rectangle(0, 0, width, height), c0, c1, angle);
            } else {
                 c0 = Default.getColor(SystemColors.MenuBar, "dialog", item, "background", "color");
                 return new SolidBrush(c0);
            }
        }

        #endregion
        
        #region Spezifisches LoginFenster
        
        /// <summary>
        /// The caller supplies the width used when the setting is absent.
        /// </summary>
        public static int getLogoWidth(int def)
        {
            return Default.getValue(def, "dialog", "logo", "width");
        }
        
        public static System.Windows.Forms.Border3DStyle getLogoBorder()
        {
            return Default.getValue(System.Windows.Forms.Border3DStyle.Adjust, "dialog", "logo", "border");
        }

        public static Brush createLogoBrush(int width, int height, int angle)
        {
            return createBackgroundBrush("logo", width, height, angle);
        }
        #endregion
        
        #region Spezifisches Hauptfenster

        public static Brush createToolstripBrush(int width, int height, int angle)
        {
            return createBackgroundBrush("toolstrip", width, height, angle);
        }
        
        public static Color getToolstripForeground()
        {
            return Default.getColor(SystemColors.MenuText, "dialog", "toolstrip", "foreground", "color");
        }
        
        #endregion
        
        #region Texte mit Debuglevel
        
        /// <summary>
        /// Searches the whole LAF document for the first bw:text element whose name attribute
        /// equals id, using the shared namespace manager. The found text is trimmed and
        /// renormalized; without a match def is returned.
        /// </summary>
        public static String getFieldText(String id, String def)
        {
            var expr = "//bw:text[@name='" + id + "']";
            var node = BWLAF.Default.DocElement.SelectSingleNode(expr, XMLUtils.BWNSManager);
            if (node != null)
            {
                return XMLUtils.renormalizeXMLText(node.InnerText.Trim());
            }
            return def;
        }
        #endregion
    }
}
