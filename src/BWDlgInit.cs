/*
 * Builds a form's menu bar, toolbar and tab strip from the "Menu" configuration held in CfgMenu.
 * Each init method can first clear the strip, then select its XML node, deserialize it into a menu
 * or toolbar container and let that object create the items. It returns true only when the node
 * exists and deserializes. The menu and toolbar also get a handler that calls Validate on the
 * owning form, so edits in the focused control are validated before a menu or toolbar action runs.
 */
using System;
using System.Windows.Forms;
using System.Drawing;
using BWSmartClientCore;

namespace JalnoVio
{
    public class BWDlgInit
    {

        /// <summary>
        /// Shared by all three init methods and read once, when the class is first used as a static
        /// field initializer.
        /// </summary>
        public static BWXmlConfig CfgMenu = BWXmlConfig.getConfig("Menu", false,
              delegate(BWXmlConfig c) {
              });

        #region Initialisesierung der MenuDialogelementen

        /// <summary>
        /// Menüleiste generieren gemäss der kundenspezifischen Konfiguration.
        /// </summary>
        public static bool initSysMenu(MenuStrip mStrip, bool clear, BWSession ps)
        {
            // Removing the handler before adding it keeps exactly one subscription when the menu
            // is rebuilt, so Validate runs once per activation; removing a handler that is not
            // attached does nothing.
            mStrip.MenuActivate -= mStrip_MenuActivate;
            mStrip.MenuActivate += mStrip_MenuActivate;
            if (clear) mStrip.Items.Clear();
            var menuNode = XMLUtils.selectNode(CfgMenu.DocElement, "dlgmenu", "menu");
            if (menuNode != null)
            {
                BWMenu menu;
                // If the node is missing or fails to deserialize, the method returns false and
                // leaves the strip as it is, which is empty when clear was true.
                if (BWSysUtils.tryDeserialize(out menu, menuNode.OuterXml))
                {
                    menu.Session = ps;
                    menu.createElements(mStrip);
                    return true;
                }
            }
            return false;
        }

        static void mStrip_MenuActivate(object sender, EventArgs e)
        {
            var strip = sender as Control;
            var form = strip.FindForm();
            if (form != null) form.Validate();
        }
        
        /// <summary>
        /// Toolbar generieren gemäss der kundenspezifischen Konfiguration.
        /// </summary>
        public static bool initSysToolbar(ToolStrip tStrip, bool clear, BWSession ps)
        {
            // Minimum height is the configured item size plus 6 pixels; with the default of 24
            // this gives 30.
            tStrip.MinimumSize = new Size(0, BWLAF.getToolStripItemSize() + 6);
            tStrip.ItemClicked -= tStrip_ItemClicked;
            tStrip.ItemClicked += tStrip_ItemClicked;

            if(clear)
                tStrip.Items.Clear();

            var tbNode = XMLUtils.selectNode(CfgMenu.DocElement, "dlgtoolbar", "tbcontainer");

            if (tbNode != null)
            {
                BWSmartClientCore.TBContainer cont;
                if (BWSmartClientCore.BWSysUtils.tryDeserialize(out cont, tbNode.OuterXml))
                {
                    cont.applyTo(tStrip, ps);
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Tabstrip generieren gemäss der kundenspezifischen Konfiguration.
        /// </summary>
        public static bool initSysTabStrip(ToolStrip tStrip, bool clear, BWSession ps)
        {
            if (clear) tStrip.Items.Clear();

            var tbNode = XMLUtils.selectNode(CfgMenu.DocElement, "dlgtabstrip", "tbcontainer");
            if (tbNode != null)
            {
                BWSmartClientCore.TBContainer cont;
                if (BWSmartClientCore.BWSysUtils.tryDeserialize(out cont, tbNode.OuterXml))
                {
                    // The separator is added before the configured items even when clear is false,
                    // so the configured items follow any existing ones.
                    tStrip.Items.Add(new ToolStripSeparator());
                    cont.applyTo(tStrip, ps);
                    return true;
                }
            }
            return false;
        }


        /// <summary>
        /// Same validation as the menu handler, run for every toolbar item click.
        /// </summary>
        private static void tStrip_ItemClicked(object sender, ToolStripItemClickedEventArgs e)
        {
            var strip = sender as Control;
            var form = strip.FindForm();
            if (form != null) form.Validate();
        }

        #endregion
    }
}
