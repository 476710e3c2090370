/*
 * Hosts an HTML login form in a WinForms WebBrowser and connects its elements to the login
 * controller. createPane builds the browser and hooks its navigation and document-completed
 * events. postInit then loads either the inline HTML or the local URI. When a document completes,
 * initDialog fills elements found by id with version text, stored credentials, host and language
 * choices, and attaches click and focus handlers. doLogin, doLoginMag and doRegisterUser read the
 * form back and call scLogin, while _inSessionInit and _enabled carry state between these handlers
 * and enablePane so the form stays disabled during a login.
 */
using BWSmartClientCore;
using System;
using System.Windows.Forms;

namespace JalnoVio
{

	public class BWHtmlLoginPage: BWLoginPageIfc
	{

		BWController _uiCtrl;

		WebBrowser _browser = null;
		/// <summary>
		/// Set only when the constructor gets no inline HTML; otherwise it stays null, and the home
		/// button and postInit use the HTML string instead.
		/// </summary>
		Uri _url;
		string _htmlContent;
		/// <summary>
		/// Becomes true at the end of the first initDialog; until then enablePane only records the
		/// wanted state in _enabled, which initDialog applies afterwards.
		/// </summary>
		bool _loaded = false;
		bool _enabled = true;
		/// <summary>
		/// Guards initDialog so a page is set up once even if DocumentCompleted fires more than
		/// once; _browser_Navigating clears it when a different page is loaded.
		/// </summary>
		bool _docInitialized = false;
		/// <summary>
		/// Keeps the last setError text so initDialog can write it into a page that finishes
		/// loading after the error was reported.
		/// </summary>
		string errMsg = string.Empty;

		/// <summary>
		/// True from a doLogin click until the session callback runs or scLogin returns a negative
		/// status; it blocks repeated logins and stops enablePane from re-enabling the form.
		/// </summary>
		bool _inSessionInit = false;

		/// <summary>
		/// When cont is null or empty, src becomes a local URI to navigate to; otherwise cont is
		/// shown as the document and _url stays null.
		/// </summary>
		public BWHtmlLoginPage (BWController c, string src, string cont)
		{
			_uiCtrl = c;
			_htmlContent = cont;
			if (String.IsNullOrEmpty (_htmlContent)) {
				_url = BWSysUtils.createLocalUri (src);
			}
		}

		public void dispose ()
		{
			if (_browser != null && !_browser.IsDisposed) {
				_browser.Dispose ();
			}
		}

		/// <summary>
		/// Must run after createPane because it subscribes to _browser.Navigated. Back and home
		/// start disabled and are enabled after any navigation to a URL other than _url. With
		/// inline HTML, _url is null, so they enable after every navigation. Home reloads the
		/// inline HTML when there is some, otherwise it navigates to _url.
		/// </summary>
		public void setNavStrip (ToolStrip s)
		{
			ToolStripItem bb = s.Items["tbBack"];
			ToolStripItem bh = s.Items["tbHome"];
			_browser.Navigated += ((o, args) =>  {
				bool eq = _url != null && _url.Equals(args.Url);
				if (bb != null) bb.Enabled = !eq;
				if (bh != null) bh.Enabled = !eq;
			});
			if (bb != null) {
				bb.Enabled = false;
				bb.Click += ((o, e) => {
					if (_browser == null || _browser.IsDisposed) return;
					_browser.GoBack();
				});
			}
			if (bh != null) {
				bh.Enabled = false;
				bh.Click += ((o, e) => {
					if (_browser == null || _browser.IsDisposed) return;
					if (!String.IsNullOrEmpty(_htmlContent)) {
						_browser.DocumentText = _htmlContent;
						bh.Enabled = false;
						if (bb != null) bb.Enabled = false;
					} else
						_browser.Navigate(_url);
				});
			}
		}

		/// <summary>
		/// Returns false with a null element while no document is loaded, otherwise looks the id up
		/// in Document.All; every element access here goes through it, so a page lacking an element
		/// just skips that feature.
		/// </summary>
		bool tryGetElem (string id, out System.Windows.Forms.HtmlElement elem)
		{
			if (_browser.Document == null) {
				elem = null;
				return false;
			}
			elem = _browser.Document.All[id];
			return elem != null;
		}

		/// <summary>
		/// Must run before setNavStrip, postInit and the other members that use _browser. Script
		/// errors are suppressed so faults in page script do not raise dialogs.
		/// </summary>
		public Control createPane ()
		{
			_browser = new WebBrowser ();
			if (_uiCtrl != null) {
				_uiCtrl.UIController.setProcStatus ("Anmelde-Seite laden...");
			}
			_browser.Navigating += _browser_Navigating;
			_browser.DocumentCompleted += initDialog;
			_browser.ScriptErrorsSuppressed = true;
			return _browser;
		}

		/// <summary>
		/// Keeps the initialized flag when the target path equals the current one (compared
		/// case-insensitively) or the URL uses the javascript scheme, so handlers are not attached
		/// twice to the same page; any other navigation clears it so the next completed document is
		/// set up again.
		/// </summary>
		void _browser_Navigating (object sender, WebBrowserNavigatingEventArgs e)
		{
			if (_browser.Url != null && _browser.Url.AbsolutePath.Equals (e.Url.AbsolutePath, StringComparison.CurrentCultureIgnoreCase))
				return;
			if ("javascript".Equals (e.Url.Scheme, StringComparison.CurrentCultureIgnoreCase))
				return;
			_docInitialized = false;
		}

		/// <summary>
		/// BWTask.process gets a step that sleeps 300 ms and returns the browser, then a follow-up
		/// that applies BrowserRemotingProxy and starts loading the inline HTML or _url.
		/// </summary>
		public void postInit ()
		{
			BWTask.process (() =>  {
				System.Threading.Thread.Sleep (300);
					return _browser;
			}, (o) =>  {
				BrowserRemotingProxy.applyTo (_browser, true);
				if (!String.IsNullOrEmpty (_htmlContent)) {
					_browser.DocumentText = _htmlContent;
				} else {
					_browser.Navigate (_url);
				}
			}, _browser, String.Empty);
		}

		/// <summary>
		/// True only when an element with id autologin exists and is a form; on such pages
		/// initDialog does not fill in the stored user and password.
		/// </summary>
		bool isAutoLoginPage ()
		{
			HtmlElement elem;
			return tryGetElem ("autologin", out elem) && BWSysUtils.equalsIgnoreCase(elem.TagName, "form");
		}

		/// <summary>
		/// Documents with the about scheme are skipped without setting the flag, so the real page
		/// that follows still gets set up. Zoom is applied only when the layout scale is not 1.
		/// </summary>
		void initDialog (object sender, WebBrowserDocumentCompletedEventArgs e)
		{
			if (_docInitialized)
				return;
			if (e.Url.Scheme.Equals ("about")) return;
			_docInitialized = true;
			if (BWSubsys.LayoutScale != 1.0f) {
				BWBrowser.setZoom (_browser.Document, BWSubsys.LayoutScale);
			}

			HtmlElement elem;
			bool addGrp, physOnline;
			if (tryGetElem ("id_title", out elem)) {
				string t = BWLAF.Default.getValue (string.Empty, "welcome", "title");
				if (!String.IsNullOrEmpty (t)) elem.InnerText = t;
			}
			if (tryGetElem ("id_version", out elem)) elem.InnerText = "Version " + BWVersion.AppVersion;
			if (tryGetElem ("id_build", out elem)) elem.InnerText = "Build " + BWVersion.AppBuild;
			// A non-empty stored value also gets the raised class on its input-container parent
			// through setRaised.
			if (tryGetElem ("id_user", out elem)) {
				if (!isAutoLoginPage ()) {
					string u = BWUser.Config.getValue ("", "user");
					elem.SetAttribute ("value", u);
					if (!String.IsNullOrEmpty (u)) {
						setRaised (elem);
					}
				}
				elem.GotFocus += elem_GotFocus;
				elem.DoubleClick += elem_DoubleClick;
			}
			if (tryGetElem ("id_passwd", out elem)) {
				if (!isAutoLoginPage ()) {
					string p = BWUser.Config.getValue ("", "password");
					elem.SetAttribute ("value", p);
					if (!String.IsNullOrEmpty (p)) {
						setRaised (elem);
					}
				}
				elem.GotFocus += elem_GotFocus;
				elem.DoubleClick += elem_DoubleClick;
			}
			addGrp = false;
			// Only an exact stored "online" counts; with no stored conmode the default "offline"
			// applies, so the offline radio is the one checked.
			physOnline = "online".Equals (BWConfig.Com.getValue ("offline", "conmode"));
			// Each mode radio takes the first host with the matching Mode; if either radio finds
			// one, addGrp marks the separate server field as unneeded.
			if (tryGetElem ("online", out elem)) {
				BWLogin.ChoiceArrayItem c = Array.Find (BWLogin.getHosts (),
				                                (BWLogin.ChoiceArrayItem ci) => {
					return ci.Mode.Equals ("online");
				});
				if (c != null) {
					addGrp = true;
					elem.SetAttribute ("value", c.Value);
					elem.SetAttribute ("display", c.DisplayName);
				}
				if (physOnline) {
					elem.SetAttribute ("checked", "checked");
				}
			}
			if (tryGetElem ("offline", out elem)) {
				BWLogin.ChoiceArrayItem o = Array.Find (BWLogin.getHosts (),
				                                (BWLogin.ChoiceArrayItem c) => {
					return c.Mode.Equals ("offline");
				});
				if (o != null) {
					addGrp = true;
					elem.SetAttribute ("value", o.Value);
					elem.SetAttribute ("display", o.DisplayName);
				}
				if (!physOnline) {
					elem.SetAttribute ("checked", "checked");
				}
			}
			// With a mode radio filled, the server field's parent is removed from the page.
			// Otherwise a select gets one option per host in getHosts order, and doLogin maps the
			// selected index back into that array. Any other element shows the default server.
			if (tryGetElem ("id_server", out elem)) {
				if (addGrp) {
					elem.Parent.OuterHtml = "";
				} else {
				if (BWSysUtils.equalsIgnoreCase(elem.TagName, "select")) {
					foreach (BWLogin.ChoiceArrayItem s in BWLogin.getHosts()) {
						HtmlElement o = _browser.Document.CreateElement ("option");
						o.InnerText = s.DisplayName;
						elem.AppendChild (o);
					}
				} else {
					elem.InnerText = BWLogin.getDefaultServer ();
				}
				elem.GotFocus += elem_GotFocus;
				}
			}
			// Options follow getLanguages order, and doLogin uses the selected option's index as
			// the language number.
			if (tryGetElem ("id_lang", out elem)) {
				foreach (BWLogin.ChoiceArrayItem l in BWLogin.getLanguages()) {
					HtmlElement o = _browser.Document.CreateElement ("option");
					o.InnerText = l.DisplayName;
					elem.AppendChild (o);
				}
				elem.GotFocus += elem_GotFocus;
			}
			if (tryGetElem ("id_save_data", out elem)) {
				if (BWLogin.persist()) {
					elem.SetAttribute("checked", "true");
				}
				elem.GotFocus += elem_GotFocus;
			}
			if (tryGetElem ("id_do_cancel", out elem)) {
				elem.Click += ((o1, e1) =>  {
					_uiCtrl.shutdown ();
				});
				elem.GotFocus += elem_GotFocus;
			}
			// Without a login button, clicks anywhere in the document go to Document_Click, which
			// runs syscmd: links.
			if (tryGetElem ("id_do_login", out elem)) {
				elem.Click += doLogin;
				elem.GotFocus += elem_GotFocus;
			} else {
				_browser.Document.Click += Document_Click;
			}
			if (tryGetElem ("id_do_register_user", out elem)) {
				elem.Click += doRegisterUser;
				elem.GotFocus += elem_GotFocus;
			}

			if (tryGetElem ("id_msg_head", out elem)) {
				elem.SetAttribute ("display", "block");
			}
			// Writes an error stored before the page loaded and marks it with the error style.
			if (tryGetElem ("id_error_text", out elem)) {
				elem.InnerHtml = errMsg;
				if (!String.IsNullOrEmpty (errMsg)) {
					elem.SetAttribute("className", "bw_msg_style errtxt");
				}
			}
			if (tryGetElem ("id_tr_mag", out elem)) {
				elem.Click += ((o, ee) =>  {
					doLoginMag (o, ee);
				});
			}

			// A disable requested before loading is applied here after a 100 ms delay through
			// BWTask.
			_loaded = true;
			if (!_enabled) {
				BWTask.process (() =>  {
					System.Threading.Thread.Sleep (100);
						return _browser;
				}, (o) =>  {
					enablePane (false);
				}, _browser, String.Empty);
			}
			if (_uiCtrl != null) {
				Console.WriteLine ("=== Anmelde-Seite geladen");
				_uiCtrl.UIController.setProcStatus (String.Empty);
				_uiCtrl.initLogin ();
			}
		}

		/// <summary>
		/// For an active element whose href starts with syscmd: (any case), the command is parsed
		/// with this page as an extra argument and the public method syscmd_&lt;name&gt; on
		/// UIController is invoked through reflection. An unknown name is ignored, and any
		/// exception is logged instead of escaping the browser event.
		/// </summary>
		void Document_Click (object sender, HtmlElementEventArgs e)
		{
			try {
				string href = ((HtmlDocument)sender).ActiveElement.GetAttribute ("href");
				if (href.StartsWith ("syscmd:", true, null)) {
					BWMethod cmd = BWMethod.parse (href, new object[] { this });
					System.Reflection.MethodInfo m = _uiCtrl.UIController.GetType ().GetMethod ("syscmd_" + cmd.Name);
					if (m != null)
						m.Invoke (_uiCtrl.UIController, cmd.ArgsArray);
				}
			} catch (Exception ex) {
				BWLog.error ("Login command failed", ex);
			}
		}

		void elem_DoubleClick (object sender, HtmlElementEventArgs e)
		{
			((HtmlElement)sender).Focus ();
		}

		/// <summary>
		/// Shows the help text for the element's helpid in the message area, or clears that area
		/// when there is no helpid; setMsg also resets the error styling.
		/// </summary>
		void elem_GotFocus (object sender, HtmlElementEventArgs e)
		{
			string txt = string.Empty;
			string id = (sender as HtmlElement).GetAttribute ("helpid");
			if (!String.IsNullOrEmpty (id))
				txt = BWHelp.getHelpText (id);
			setMsg (txt);
		}

		/// <summary>
		/// The pane is disabled before the fields are read. Empty user or password falls back to
		/// defuser or defpassword from the config. Offline is checked after online, so if both
		/// report checked, offline's host wins.
		/// </summary>
		void doLogin (object sender, HtmlElementEventArgs e)
		{
			if (_inSessionInit) return;//avoid impacient multiple-doLOGIN
			_inSessionInit = true;
			_browser.IsWebBrowserContextMenuEnabled = false;
			enablePane (false);
			HtmlElement elem;
			int lang = BWLogin.getDefaultLanguage ();
			string srvn = BWLogin.getDefaultServer ();
			string user = null, passw = null, msg = null;
			if (tryGetElem ("id_user", out elem))
				user = elem.GetAttribute ("value");
			if (string.IsNullOrEmpty (user))
				user = BWUser.Config.getValue (string.Empty, "defuser");
			if (tryGetElem ("id_passwd", out elem))
				passw = elem.GetAttribute ("value");
			if (string.IsNullOrEmpty (passw))
				passw = BWUser.Config.getValue (string.Empty, "defpassword");
			if (tryGetElem ("id_mfasec", out elem))
				msg = elem.GetAttribute ("value");
			bool modeChosen = false;
			if (tryGetElem ("online", out elem)) {
				bool phyOnline = bool.Parse (elem.GetAttribute ("checked"));
				if (phyOnline) {
					srvn = elem.GetAttribute ("value");
					if (!String.IsNullOrEmpty (srvn)) {
						modeChosen = true;
						BWVars.BaseUrl = srvn;
						BWConfig.Com.setValue (elem.GetAttribute ("display"), "conmodelabel");
						BWConfig.Com.setValue ("online", "conmode");
					}
				}
			}
			if (tryGetElem ("offline", out elem)) {
				bool phyOffline = bool.Parse (elem.GetAttribute ("checked"));
				if (phyOffline) {
					srvn = elem.GetAttribute ("value");
					if (!String.IsNullOrEmpty (srvn)) {
						modeChosen = true;
						BWVars.BaseUrl = srvn;
						BWConfig.Com.setValue (elem.GetAttribute ("display"), "conmodelabel");
						BWConfig.Com.setValue ("offline", "conmode");
					}
				}
			}
			// The server field is used only when no mode radio supplied a host. For a select, the
			// selected option index is looked up in getHosts.
			if (tryGetElem ("id_server", out elem)) {
				if (!modeChosen) {
				if (BWSysUtils.equalsIgnoreCase(elem.TagName, "select")) {
					for (int i = 0; i<elem.Children.Count; i++) {
						if (bool.Parse (elem.Children [i].GetAttribute ("selected"))) {
							BWLogin.ChoiceArrayItem s = BWLogin.getHosts () [i];
							srvn = s.Value;
							BWVars.BaseUrl = srvn;
							BWConfig.Com.setValue (s.Mode, "conmode");
							break;
						}
					}
				} else {
					srvn = elem.GetAttribute ("value");
					BWVars.BaseUrl = srvn;
				}
				}
			} else if (tryGetElem ("id_loginserver", out elem)) {
				srvn = elem.GetAttribute ("content");
				Uri u = new Uri (srvn);
				BWVars.BaseUrl = string.Format ("{0}://{1}", u.Scheme, u.Authority);
			}
			if (tryGetElem ("id_lang", out elem)) {
				for (int i = 0; i<elem.Children.Count; i++) {
					if (bool.Parse (elem.Children [i].GetAttribute ("selected"))) {
						lang = i;
						break;
					}
				}
			}
			// With the checkbox ticked, the user is always saved and the password only if
			// persist("password", true) allows it. Without the checkbox, persist() decides, and
			// each value is saved or blanked by its own persist flag.
			if (tryGetElem ("id_save_data", out elem)) {
				if (bool.Parse (elem.GetAttribute ("checked"))) {
					BWUser.Config.setValue (user, "user");
					BWUser.Config.setValue (BWLogin.persist ("password", true) ? passw : string.Empty, "password");
					BWUser.Config.save ();
					if (BWLogin.persist ("dlgbounds", true)) {
						BWXmlAppSettings.Default.storeView (_browser.FindForm ());
					}
				}
			} else if (BWLogin.persist ()) {
				BWUser.Config.setValue (BWLogin.persist ("user") ? user : string.Empty, "user");
				BWUser.Config.setValue (BWLogin.persist ("password") ? passw : string.Empty, "password");
				BWUser.Config.save ();
				if (BWLogin.persist ("dlgbounds", true)) {
					BWXmlAppSettings.Default.storeView (_browser.FindForm ());
				}
			}
			string svAgent = BWConfig.Com.getValue("SmartClient", "xmlrpc", "client");
			int timeout = BWConfig.Com.getValue(60000, "xmlrpc", "timeout");
			Console.WriteLine ("Logging in...");
			// The callback clears the busy flag once the session is ready; a negative status means
			// the login failed at once, so the flag is cleared and the form re-enabled here.
			int stat = _uiCtrl.scLogin (srvn, user, passw, string.Empty, lang, timeout, false, 
			                            svAgent, string.Empty, string.Empty, msg, (BWSession ses) =>  {
				Console.WriteLine ("Login ready: " + ses);
				_inSessionInit = false;
			});
			if (stat < 0) {
				Console.WriteLine ("Login error: " + stat);
				_inSessionInit = false;
				enablePane (true);
			}
		}

		/// <summary>
		/// Credentials and the extra value come from the usr, pwd and por attributes of the clicked
		/// element, and the first online host is used. With no online host it returns false and
		/// changes nothing. It does not set _inSessionInit, so enablePane(true) still works on
		/// failure.
		/// </summary>
		bool doLoginMag (object sender, HtmlElementEventArgs e)
		{
			int lang = BWLogin.getDefaultLanguage ();
			string srvn = BWLogin.getDefaultServer ();
			HtmlElement trMag = sender as HtmlElement;
			string user = trMag.GetAttribute ("usr");
			string passw = trMag.GetAttribute ("pwd");
			string porte = trMag.GetAttribute ("por");
			BWLogin.ChoiceArrayItem s = Array.Find (BWLogin.getHosts (),
			                                (BWLogin.ChoiceArrayItem c) => {
				return c.Mode.Equals ("online");
			});
			if (s != null) {
				BWVars.BaseUrl = s.Value;
				BWConfig.Com.setValue (s.DisplayName, "conmodelabel");
				BWConfig.Com.setValue ("online", "conmode");
				string svAgent = BWConfig.Com.getValue("SmartClient", "xmlrpc", "client");
				int timeout = BWConfig.Com.getValue(60000, "xmlrpc", "timeout");
				BWRuntime.IsMag = true;
				enablePane (false);
				int stat = _uiCtrl.scLogin (s.Value, user, passw, string.Empty, lang, timeout, false, 
				                 svAgent, string.Empty, porte, string.Empty, null);
				if (stat < 0)
					enablePane (true);
				return true;
			}
			return false;
		}

		/// <summary>
		/// Picks the server the same way doLogin does, but passes an id_loginserver URL whole. It
		/// logs in with the first-time credentials and ignores scLogin's result.
		/// </summary>
		void doRegisterUser (object sender, HtmlElementEventArgs e)
		{
			HtmlElement elem;
			int lang = BWLogin.getDefaultLanguage ();
			string srvn = BWLogin.getDefaultServer ();
			if (tryGetElem ("id_server", out elem)) {
				for (int i = 0; i<elem.Children.Count; i++) {
					if (bool.Parse (elem.Children [i].GetAttribute ("selected"))) {
						srvn = BWLogin.getHosts () [i].Value;
						break;
					}
				}
			} else if (tryGetElem ("id_loginserver", out elem)) {
				srvn = elem.GetAttribute ("content");
			}
			string svAgent = BWConfig.Com.getValue("SmartClient", "xmlrpc", "client");
			int timeout = BWConfig.Com.getValue(60000, "xmlrpc", "timeout");
			_uiCtrl.scLogin (srvn, BWLogin.FirstTimeUser, BWLogin.FirstTimePassword, 
			                 string.Empty, lang, timeout, false, 
			                 svAgent, bool.TrueString, 
			                 string.Empty, string.Empty, null);
		}

		/// <summary>
		/// Enabling is refused while a login is running. Before the page loads, only _enabled is
		/// recorded. After loading, each listed id present in the page is toggled, together with
		/// the whole browser control.
		/// </summary>
		public void enablePane (bool enable)
		{
			if (_inSessionInit && enable) return;//can't enable while in session init
			_enabled = enable;
			if (_loaded) {
				Console.WriteLine ("Enable Elements: "+ enable.ToString());
				HtmlElement elem;
				foreach (string id in BWHc.DISABLE_IDS) {
					if (tryGetElem (id, out elem))
						elem.Enabled = enable;
				}//foreach
				if (_browser != null)
					_browser.Enabled = enable;
			}//if
		}

		/// <summary>
		/// The title and message are joined with &lt;br&gt; and written as HTML. They are kept in
		/// errMsg so initDialog can show them if the document is not loaded yet. Needs createPane
		/// to have run.
		/// </summary>
		public void setError (string title, string msg)
		{
			errMsg = string.Format ("{0}:<br>{1}", title, msg);
			if (_browser.Document != null) {
				setErrorState (true);
				HtmlElement elem;
				if (tryGetElem ("id_error_text", out elem)) {
					elem.InnerHtml = errMsg;
				}
			}
		}

		public void setMsg (string msg)
		{
			setErrorState (false);
			HtmlElement elem;
			if (tryGetElem ("id_error_text", out elem)) {
				elem.InnerHtml = msg;
			}
		}

		/// <summary>
		/// Each element whose class contains bw_msg_style as a substring has its whole class
		/// replaced by "bw_msg_style errtxt" or "bw_msg_style msgtxt", which drops any other
		/// classes it had.
		/// </summary>
		void setErrorState (bool b)
		{
			foreach (HtmlElement e in _browser.Document.All) {
				string cfg = e.GetAttribute ("className");
				if (!String.IsNullOrEmpty (cfg) && cfg.IndexOf ("bw_msg_style") > -1) {
					e.SetAttribute ("className", string.Format ("bw_msg_style {0}txt", b ? "err" : "msg"));
				}
			}
		}

		/// <summary>
		/// Appends raised only when the parent's space-separated class list contains
		/// input-container as a whole word.
		/// </summary>
		void setRaised (HtmlElement e)
		{
			string cfg = e.Parent.GetAttribute ("className");
			if (Array.Exists (cfg.Split (' '), (p) => p.Equals ("input-container"))) {
				e.Parent.SetAttribute ("className", cfg + " raised");
			}
		}

	}//BWHtmlLoginPage

}//JalnoVio
