/*
 * Shows processes as large-icon items in a ListView hosted inside a ToolStrip, and reports
 * selections through the SelectProcess callback given to init. Items are keyed by UniqueID, carry
 * their BWPrcInfo in Tag and join the "Prozesse" group, so that group must be added through
 * addNavGroup before items can be grouped. Only Level 0 processes are added or removed one by one,
 * while removeProcItems drops every item of a session.
 */
using BWSmartClientCore;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace JalnoVio
{
	public class BWProcListView : BWProcViewIfc
	{

		ListView _ctrl = new ListView ();

		event SelectProcess OnSelectProcess;

		public Control init (SelectProcess cbSelProc)
		{
			OnSelectProcess += cbSelProc;
			_ctrl.Dock = DockStyle.Fill;
			_ctrl.View = View.LargeIcon;
			_ctrl.ShowGroups = true;
			_ctrl.ShowItemToolTips = true;
			_ctrl.LabelWrap = true;
			_ctrl.TileSize = new Size (100, 50);
			_ctrl.MultiSelect = false;
			_ctrl.HideSelection = true;
			_ctrl.ItemSelectionChanged += prcList_ItemSelectionChanged;
			_ctrl.Font = BWFontFactory.get(Control.DefaultFont);
			// A ToolStripPanel holds only tool strips, so the list is hosted in one.
			return new ToolStrip (new ToolStripControlHost (_ctrl) { AutoSize = false, Size = new Size (160, 400) }) { GripStyle = ToolStripGripStyle.Hidden };
		}

		void prcList_ItemSelectionChanged (object sender, ListViewItemSelectionChangedEventArgs e)
		{
			// Deselection events are ignored. Selecting an item resets the red notification colour
			// before the callback runs.
			if (!e.IsSelected) return;
			BWPrcInfo pi = e.Item.Tag as BWPrcInfo;
			e.Item.ForeColor = Color.Black;
			if (OnSelectProcess != null) OnSelectProcess (pi);
		}

		public void addNavGroup (string name, bool expand)
		{
			ListViewGroup lvgrp = new ListViewGroup (name);
			lvgrp.Name = name;
			_ctrl.Groups.Add (lvgrp);
		}

		public void clear ()
		{
			_ctrl.Items.Clear ();
		}

		public bool addProcItem (BWPrcInfo pi, BWSession s)
		{
			if (pi.Level > 0)
				return false;
			
			ListViewItem lvi = new ListViewItem (pi.DspName, _ctrl.Groups ["Prozesse"]);
			if (BWToolTip.supportsTarget(lvi))
				new BWToolTip (null, pi.Details).applyTo (lvi);
			else
				lvi.ToolTipText = pi.Details;
			lvi.Name = pi.UniqueID;
			lvi.Tag = pi;
			_ctrl.Items.Add (lvi);
			updateProcItem (pi, s);
			return true;
		}

		/// <summary>
		/// The image is stored in LargeImageList under DspName and replaced on each update, so
		/// items with the same display name share one image slot. The item turns red when
		/// Notification is above 0. Returns true only for an existing item that is current, after
		/// making it the only bold item.
		/// </summary>
		public bool updateProcItem (BWPrcInfo pi, BWSession s)
		{
			ListViewItem lvi = _ctrl.Items [pi.UniqueID];
			if (lvi != null) {
				Image img = pi.getImage (s);
				if (img != null) {
					ImageList il = _ctrl.LargeImageList;
					if (il == null) {
						il = new ImageList ();
						_ctrl.LargeImageList = il;
					}
					il.Images.RemoveByKey (pi.DspName);
					il.Images.Add (pi.DspName, img);
					lvi.ImageKey = pi.DspName;
				}
				lvi.ForeColor = (pi.Notification > 0) ? Color.Red : Color.Black;
				if (pi.IsCurrent) {
					foreach (ListViewItem li in _ctrl.Items) {
						if (li != lvi) {
							if (li.Font.Bold)
								li.Font = new Font (li.Font, FontStyle.Regular);
						} else
							li.Font = new Font (li.Font, FontStyle.Bold);
					}
					return true;
				}
			}
			return false;
		}

		public bool removeProcItem (BWPrcInfo pi)
		{
			if (pi.Level > 0)
				return false;
			ListViewItem lvi = _ctrl.Items [pi.UniqueID];
			if (lvi != null) {
				_ctrl.Items.Remove (lvi);
				return true;
			}
			return false;
		}

		/// <summary>
		/// Matching items are collected first and removed afterwards, because the item collection
		/// cannot change while it is being enumerated. Returns true even when nothing matched.
		/// </summary>
		public bool removeProcItems (int sessionID)
		{
			List<ListViewItem> itemsToRemove = new List<ListViewItem>();
			foreach (ListViewItem lvi in _ctrl.Items) {
				if (lvi.Tag is BWPrcInfo) {
					BWPrcInfo pi = lvi.Tag as BWPrcInfo;
					if (pi.SessionID == sessionID)
						itemsToRemove.Add(lvi);
				}
			}
			
			foreach (ListViewItem lvi in itemsToRemove) {
				_ctrl.Items.Remove (lvi);
			}

			return true;
		}
	}//BWProcListView

}//JalnoVio
