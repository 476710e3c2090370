/*
 * Collects startup settings into one static map keyed by ParamKey. Arguments of the form key=value
 * on the command line are read first. App settings then fill only the keys the command line left
 * unset. Lookups replace {BASE_URL} and fall back to a caller default when a key has no value.
 */
using System;
using System.Collections.Generic;
using System.Configuration;

namespace JalnoVio {
    internal static class StartParams
    {
        public enum ParamKey
        {
            app,
            url,
            urlOnline,
            urlOffline,
            upgrctx,
            upgrguid,
            upgrurl,
            upgrusr,
            upgrpwd,
            upgrgroup,
            pipe,
            devel,
            supporturl,
            appsmode,
            appstimeout,
            appsdetails,
            singleton,
            appfolder,
            checkstartupdir,
            checkstartupfile,
            checkemptydbfile,
            checkemptydbfilesize,
            checkemptydbfilehash,
            preauth,
            performupdate,
            performdbupdate,
            usesysscale,
            updlaunched,
            maxtablen,
            logcef,
            pinghost
        }

        /// <summary>
        /// After static construction this holds every ParamKey; a null value means neither source
        /// supplied it, which getParam treats as absent.
        /// </summary>
        static private Dictionary<ParamKey, string> paramMap;

        static StartParams()
        {

            paramMap = new Dictionary<ParamKey, string>();
            ParamKey key;
            foreach (string s in Environment.GetCommandLineArgs())
            {
                string[] args = s.Split('=');
                
                // Arguments without exactly one '=' are skipped, so url=a=b, which splits into
                // three parts, is ignored; a repeated key keeps its last value.
                if (args.Length == 2)
                {
                    // param contains "="
                    string sKey = args[0];
                    if (sKey.StartsWith("-"))
                    {
                        // param starts with "-"
                        sKey = sKey.Substring(1);
                    }
                    // The parse is case-sensitive and also accepts numeric strings, so -3=x sets
                    // urlOffline.
                    if (Enum.TryParse(sKey, out key))
                    {
                        // key is a known param key
                        paramMap[key] = args[1];
                    }
                }
            }
            foreach (ParamKey enumKey in Enum.GetValues(typeof(ParamKey)))
            {
                // Runs after the argument loop so command-line values win; AppSettings yields null
                // for missing keys.
                setDefault(enumKey, ConfigurationManager.AppSettings[enumKey.ToString()]);
            }
        }
        public static bool getBoolParam(ParamKey key, bool def = false)
        {
            // Boolean.Parse accepts only true or false in any letter case, so a stored value such
            // as yes throws FormatException.
            return Boolean.Parse(getParam(key, def.ToString().ToLower()));
        }

        public static string getParam(ParamKey key, string def = "")
        {
            if (paramMap.ContainsKey(key))
            {
                string p = paramMap[key];
                if (p != null)
                {
                    p = p.Replace("{BASE_URL}", BWSmartClientCore.BWVars.BaseUrl);
                    return p;
                }                
            }           
            return def;
        }

        public static bool setDefault(ParamKey key, string def)
        {
            // Any present key counts, even with a null value; since the constructor adds every
            // key, calls made after it return false.
            if (paramMap.ContainsKey(key))
            {
                return false;
            }
            paramMap[key] = def;
            return true;
        }
        
    }
}
