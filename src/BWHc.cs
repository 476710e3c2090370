/*
 * Collects the string identifiers used by the login code, such as "id_user" and "id_do_login", as
 * compile-time constants, and groups eleven of them into one static array.
 */
using System.Windows.Forms;

using BWSmartClientCore;
using CefSharp;
using Newtonsoft.Json.Linq;
using System.Security.Policy;
using CefSharp.WinForms;
using CefSharp.Web;


namespace JalnoVio
{
    internal class BWHc
    {

        /// <summary>
        /// The listed constants are compile-time values, so this array is filled correctly even
        /// though they are declared below it; the cancel, version, build, error text, login server,
        /// title, message head and online/offline ids are not in it.
        /// </summary>
        public static string[] DISABLE_IDS = new string[] {  ID_IT_USER,ID_IT_PASSWD,ID_IT_MFASEC, ID_IC_SAVE_DATA, ID_IB_LOGIN, ID_S_LANG, ID_S_SERVER, ID_IB_REGISTER_USER, ID_TR_LOGIN,ID_PW_FORGOT ,ID_PW_FORGOT_HELP };
        public const string ID_IT_USER					= "id_user";
		public const string ID_IT_PASSWD				= "id_passwd";
		public const string ID_IT_MFASEC				= "id_mfasec";
		public const string ID_S_SERVER					= "id_server";
		public const string ID_S_LANG					= "id_lang";
		public const string ID_IC_SAVE_DATA				= "id_save_data";
		public const string ID_TXT_VERSION				= "id_version";
		public const string ID_TXT_BUILD				= "id_build";
		public const string ID_TXT_ERROR				= "id_error_text";
		public const string ID_IB_LOGIN					= "id_do_login";
		public const string ID_IB_CANCEL				= "id_do_cancel";
		public const string ID_IB_REGISTER_USER 		= "id_do_register_user";
        public const string ID_LOGIN_SERVER = "id_loginserver";
        public const string ID_TITLE = "id_title";
        public const string ID_MSG_HEAD = "id_msg_head";
		/// <summary>
		/// These two values, unlike the other ids, carry no id_ prefix.
		/// </summary>
		public const string ID_ONLINE					= "online";
		public const string ID_OFFLINE					= "offline";
		public const string ID_TR_LOGIN					= "id_tr_mag";
		public const string ID_PW_FORGOT						= "id_pw_forgot";	
		public const string ID_PW_FORGOT_HELP						= "id_pw_forgot_help";	
		

    }
}
