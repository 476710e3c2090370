/*
 * Supplies login settings from the "Login" configuration: server hosts, languages, first-time
 * credentials, persistence flags and auto-login. When the configuration is obtained, its delegate
 * fills the global BaseUrl from the configured host if none is set yet. Hosts and languages are
 * read into ChoiceArrayItem arrays of display name, value and mode for selection boxes, and the
 * server getters pick hosts by their position in that list. autoLogin passes the stored user
 * credentials and communication settings to the controller's login.
 */
using System;
using System.Collections.Generic;
using BWSmartClientCore;

namespace JalnoVio
{
    public class BWLogin
    {
        public static BWXmlConfig Default = BWXmlConfig.getConfig("Login", false,
            delegate(BWXmlConfig c)
            {
                // An existing non-empty BaseUrl wins; otherwise the hosts/host value is stored, or
                // an empty string when it is absent.
                String curr = BWController._globalDict["BaseUrl"] as string;
                if (String.IsNullOrEmpty(curr))
                {
                    BWController._globalDict["BaseUrl"] = c.getValue(String.Empty, "hosts", "host");
                }
            });
         
         #region Überprüfung von Spezialfunktionen
         
        public static void init() {}
        #endregion

        #region FirstTimeUser
        public static String FirstTimeUser
        {
            get {
                return Default.getValue("ft_user", "firsttime", "user");
            }
        }
        
        public static String FirstTimePassword
        {
            get {
                return Default.getValue("ft_user", "firsttime", "password");
            }
        }
        #endregion

        #region Abruf der Konfigurations-Parameter
        
        public static String getDefaultServerRaw()
        {
            var hosts = getHosts();
            // Returns null when no host is configured, whereas getDefaultServer falls back to
            // BWVars.BaseUrl.
            return (hosts.Length > 0) ? hosts[0].Value : null;
        }

        public static String getDefaultServer()
        {
            var hosts = getHosts();
            return (hosts.Length > 0) ? hosts[0].Value : BWVars.BaseUrl;
        }
        
        /// <summary>
        /// Uses the second host when there are two or more, else the first, else null. Example:
        /// hosts A and B give B; only A gives A.
        /// </summary>
        public static String getUpdateServer()
        {
            var hosts = getHosts();
            if (hosts.Length > 1) {
                return hosts[1].Value;
            } else if (hosts.Length > 0) {
                return hosts[0].Value;
            }
        
            return null;
        }
        #endregion Abruf der Konfigurations-Parameter

        #region Initialisierungswerte
       
        public static int getDefaultLanguage()
        {
            return 0;
        }
        #endregion
        
        #region Online-Offline

        public static String getMode()
        {
            return "online";
        }
        #endregion
        
        #region AutoLogin
        
        public static bool autoLogin(BWController ctrl)
        {
            // Runs only when the user configuration enables autologin. The timeout defaults to
            // 60000 and the client name gets "?AutoLogin=true" appended, e.g.
            // "SmartClient?AutoLogin=true". True means the login call was made, not that it
            // succeeded.
            if (BWUser.Config.getValue(false, "autologin")) {
                ctrl.UIController.setBusy(string.Empty);
                ctrl.scLogin(BWLogin.getDefaultServer(),
                    BWUser.Config.getValue(String.Empty, "user"),
                    BWUser.Config.getValue(String.Empty, "password"), String.Empty,
                    BWLogin.getDefaultLanguage(), BWConfig.Com.getValue(60000, "xmlrpc", "timeout"), false,
                    BWConfig.Com.getValue("SmartClient", "xmlrpc", "client") + "?AutoLogin=true", string.Empty, string.Empty, string.Empty, null);
                return true;
            }
            return false;
        }
        
        #endregion
        
        #region Kandidaten für die Auswahlbox
        
        public static ChoiceArrayItem[] getLanguages()
        {
            var list = new List<ChoiceArrayItem>();
            try
            {
                // A language node without a display or id attribute throws, and the empty catch
                // then ends the loop; entries added before it are kept.
                foreach (var node in XMLUtils.selectNodes(Default.DocElement, "languages", "language")) {
                    string[] set = { node.Attributes["display"].Value, node.Attributes["id"].Value };
                    list.Add(new ChoiceArrayItem(set));
                }                            
            }
            catch (Exception) { }
            // With no usable language, one entry with value "0" is offered, the same value
            // getDefaultLanguage returns.
            if (list.Count == 0)
                list.Add(new ChoiceArrayItem(new string[] { "Benutzerunabhängig", "0" }));
            return list.ToArray();
        }

        /// <summary>
        /// Each host text is trimmed and has its variables resolved before a case-insensitive
        /// comparison with url; the match's display attribute is returned, or url itself when it
        /// has none or nothing matches.
        /// </summary>
        public static string lookupAlias(string url)
        {
            foreach (var node in XMLUtils.selectNodes(Default.DocElement, "hosts", "host"))
            {
                var val = node.InnerText.Trim();
                Default.resolveVars(ref val);
                if (BWSysUtils.equalsIgnoreCase(val, url))
                {
                    return XMLUtils.getAttrVal(node, "display", url);
                }
            }
            return url;
        }

        public static ChoiceArrayItem[] getHosts()
        {
            var list = new List<ChoiceArrayItem>();
            try
            {
                foreach (var node in XMLUtils.selectNodes(Default.DocElement, "hosts", "host"))
                {
                    var val = node.InnerText.Trim();
                    Default.resolveVars(ref val);
                    // Display name defaults to the resolved host value, and mode defaults to "?"
                    // when there is no conmode attribute.
                    string[] set = { XMLUtils.getAttrVal(node, "display", val), val, XMLUtils.getAttrVal(node, "conmode", "?") };
                    list.Add(new ChoiceArrayItem(set));
                }
            }
            catch (Exception) { }
            return list.ToArray();
        }
        #endregion
        
        #region persistente Felder   
        /// <summary>
        /// Wraps a string array of display name, value and optional mode; Mode returns "?" for
        /// arrays shorter than three. ToString returns the display name, so selection boxes show
        /// it.
        /// </summary>
        public class ChoiceArrayItem
        {
            internal String[] set;

            public String DisplayName { get { return set[0]; } }
            public String Value { get { return set[1]; } }
            public String Mode { get { return (set.Length > 2) ? set[2] : "?"; } }

            internal ChoiceArrayItem(String[] set)
            {
                this.set = set;
            }

            public override string ToString()
            {
                return set[0];
            }
        }

        /// <summary>
        /// True when any child of persist holds a true value; no children give false.
        /// </summary>
        public static bool persist()
        {
            bool result = false;
            foreach (var node in XMLUtils.selectNodes(Default.DocElement, "persist", "*"))
            {
                result |= XMLUtils.getBoolValue(node, false);
            }
            return result;
        }

        public static bool persist(String key)
        {
            return persist(key, false);
        }

        public static bool persist(String key, bool def)
        {
            // Reads the flag for one child of persist, returning def when that child is absent.
            return XMLUtils.getBoolValue(XMLUtils.selectNode(Default.DocElement, "persist", key), def);
        }
        #endregion
    }
}
