/*
 * Provides two lookup tables that turn toolbar image paths into space-separated icon class
 * strings, one table per icon style. Keys are matched exactly by the default ordinal comparer. A
 * path must therefore match in letter case and spelling, including the unnormalized ../ segment in
 * the options entry.
 */
using System.Collections.Generic;

namespace JalnoVio
{
    /// <summary>
    /// Has only static members; both tables are public and mutable, so any caller can add or
    /// replace entries for the whole process.
    /// </summary>
    public class ToolbarIconMapper
    {
        /// <summary>
        /// Uses only fas-prefixed classes, and each of its keys also appears in ifIconMapper;
        /// indexer initializers overwrite a repeated key instead of throwing.
        /// </summary>
        public static Dictionary<string, string> faMapper = new Dictionary<string, string>() {
            ["/images/vip/Prev.gif"] = "fas fa-angle-left",
            ["/images/vip/abbrechen.gif"] = "fas fa-times",
            ["/images/vip/aktualisieren.gif"] = "fas fa-sync",
            ["/images/vip/start.gif"] = "fas fa-home",
            ["/images/vip/ProcessList.gif"] = "fas fa-bars",
            ["/images/vip/suchen.gif"] = "fas fa-search",
            ["/images/vip/Smiley.png"] = "fas fa-smile",
            ["/images/vip/drucken.gif"] = "fas fa-print",
            ["/images/vip/PrintAll.gif"] = "fas fa-print",
            ["/images/vip/speichern.gif"] = "fas fa-save",
            ["/images/vip/info.gif"] = "fas fa-info",
            ["/images/vip/editwiedervorlagen.gif"] = "fas fa-calendar-edit",
            ["/images/vip/../options24.gif"] = "fas fa-cog"
        };

        /// <summary>
        /// Covers a wider key set, including paths directly under /images/; some keys map to fas or
        /// far classes instead of if-icon ones, and drucken and PrintAll share one class.
        /// </summary>
        public static Dictionary<string, string> ifIconMapper = new Dictionary<string, string>() {
            ["/images/vip/Prev.gif"] = "if-icon arrow-back",
            ["/images/vip/abbrechen.gif"] = "if-icon cancel",
            ["/images/vip/aktualisieren.gif"] = "if-icon refresh",
            ["/images/vip/calcapp.gif"] = "if-icon excel",
            
            ["/images/vip/formletter.gif"] = "fas fa-copy",

            ["/images/vip/start.gif"] = "if-icon navbar-home",
            ["/images/vip/ProcessList.gif"] = "if-icon process-list",
            ["/images/vip/suchen.gif"] = "if-icon search",
            ["/images/vip/Smiley.png"] = "if-icon rate-smiley",
            ["/images/vip/drucken.gif"] = "if-icon print",
            ["/images/vip/PrintAll.gif"] = "if-icon print",
            ["/images/vip/speichern.gif"] = "if-icon save",
            ["/images/vip/info.gif"] = "if-icon info",
            ["/images/vip/editwiedervorlagen.gif"] = "fas fa-calendar-edit",
            ["/images/vip/../options24.gif"] = "fas fa-cog",

            // BAM
            ["/images/vip/BAMNewTermin.gif"] = "far fa-calendar-plus",
            ["/images/vip/BAMNewToDo.gif"] = "far fa-file-check",
            ["/images/vip/bamnewPrc.gif"] = "far fa-file-plus",
            ["/images/vip/BAMVMDay.gif"] = "far fa-calendar-day",
            ["/images/vip/BAMVM5.gif"] = "far fa-calendar-minus",
            ["/images/vip/BAMVMWeek.gif"] = "far fa-calendar-week",
            ["/images/vip/BAMVMMonth.gif"] = "far fa-calendar-alt",

            ["/images/expcalc.gif"] =  "far fa-excel",
            ["/images/calcapp.gif"] = "if-icon excel",

            ["/images/vip/AntragProperties.gif"] =  "far fa-filter",
            ["/images/vip/TerminProperties.gif"] =  "far fa-sliders-v-square",
            ["/images/vip/heute.gif"] =  "far fa-calendar-star"
        };
    }
}
