/*
 * Looks up help text for a field in the "Help" XML config and returns its trimmed, renormalized
 * inner text, or an empty string when no field matches.
 */
using BWSmartClientCore;
using System.Xml;


namespace JalnoVio
{
    public class BWHelp
    {
        public static BWXmlConfig Config = BWXmlConfig.getConfig("Help", false, delegate (BWXmlConfig c) { });

        public static string getHelpText(string id)
        {
            // The id goes inside single quotes in the XPath, so this selects the first bw:field at
            // any depth whose name attribute equals id.
            string selStr = "//bw:field[@name='" + id + "']";
            XmlNode node = Config.DocElement.SelectSingleNode(selStr, XMLUtils.BWNSManager);
            if (node != null)
            {
                return XMLUtils.renormalizeXMLText(node.InnerText.Trim());
            }
            return string.Empty;
        }
    }
}
