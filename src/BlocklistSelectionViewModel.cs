/*
 * Keeps a WPF Blocklists submenu in step with the user's blocklists and with which of them are
 * selected. The menu is rebuilt when AvailableItems is given a new list, while checkmarks are
 * refreshed from the selectedItems set of ids. Both steps run through the application dispatcher
 * because the menu items belong to the UI thread. Selections change through the toggle, Select All
 * and Unselect All commands, and each change is saved to application settings. Logging in loads
 * the saved selection, fetches the list from ApiService and starts a polling timer that fetches it
 * again; logging out stops the timer and empties both collections.
 */
using FenreNix.Utilities;
using Serilog;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Sentry;
using System.ComponentModel;
using System.Windows.Input;
using System.Runtime.CompilerServices;
using Newtonsoft.Json;

namespace FenreNix
{
    public class BlocklistSelectionViewModel : INotifyPropertyChanged
    {
        private SessionManager sessionManager;
        private bool menuEnabled;
        private MenuItem selectionMenuItem;
        private MenuItem selectAllMenuItem;
        private MenuItem unselectAllMenuItem;
        private MenuItem manageMenuItem;

        /// <summary>
        /// Blocklists offered by the server; replaced as a whole by each successful fetch.
        /// </summary>
        private List<Blocklist> availableItems;
        /// <summary>
        /// Ids of the selected blocklists; after loading from settings it may hold ids absent from
        /// availableItems until the next fetch intersects them away.
        /// </summary>
        private HashSet<int> selectedItems;


        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Fills the given Blocklists submenu, refreshes it on login and on a timer.
        /// </summary>
        public BlocklistSelectionViewModel(MenuItem selectionMenuItem)
        {
            sessionManager = SessionManager.Instance;
            this.selectionMenuItem = selectionMenuItem;
            // The three fixed entries are built once here and re-added after every menu rebuild;
            // StaysOpenOnClick lets the user keep selecting without the menu closing.
            selectAllMenuItem = new MenuItem { Header = "Select All", Command = SelectAllCommand, StaysOpenOnClick = true };
            unselectAllMenuItem = new MenuItem { Header = "Unselect All", Command = UnselectAllCommand, StaysOpenOnClick = true };
            manageMenuItem = new MenuItem { Header = "Manage Blocklists...", Command = ManageBlocklistsCommand };
            availableItems = new List<Blocklist>();
            selectedItems = new HashSet<int>();
            // Created here but started only on login and stopped on logout, in
            // SessionManager_PropertyChanged.
            infoPollingTimer = new SmartDispatcherTimer(DispatcherPriority.Normal) { Interval = Common.NormalUserInfoPollingInterval };
            infoPollingTimer.Tick += InfoPollingTimer;
            sessionManager.PropertyChanged += SessionManager_PropertyChanged;
        }

        public bool SelectBlocklistsEnabled
        {
            get { return menuEnabled; }
            // Raises PropertyChanged on every set, even when the value is unchanged.
            set
            {
                menuEnabled = value;
                NotifyPropertyChanged(nameof(SelectBlocklistsEnabled));
            }
        }

        public List<Blocklist> AvailableItems
        {
            get => availableItems;
            set
            {
                // Reference comparison: any new list, even one with the same contents, triggers
                // the settings write and the menu rebuild.
                if (value != availableItems)
                {
                    availableItems = value;
                    var newValueList = new ArrayList();
                    foreach (var blocklist in availableItems)
                        newValueList.Add(blocklist.id + ":" + blocklist.name);
                    // Stored as "id:name" strings, e.g. id 7 named Work gives "7:Work"; the value
                    // reaches disk with the next Settings Save call, such as the one in
                    // SaveBlocklistsSelectedSetting.
                    Properties.Settings.Default.BlocklistsAvailable = newValueList;

                    UpdateSelectionMenu();
                    NotifyPropertyChanged();
                }
            }
        }
        public HashSet<int> SelectedItems
        {
            get => selectedItems;
            set
            {
                // Reference comparison; Select All and Unselect All pass freshly built sets, so
                // they always get past this check.
                if (value != selectedItems)
                {
                    selectedItems = value;
                    // Only the checkmarks are refreshed here; the menu is not rebuilt.
                    UpdateSelectedItems();
                    NotifyPropertyChanged();
                }
            }
        }

        public void UpdateSelectionMenu()
        {
            // Invoke blocks the caller until the rebuild has run on the UI thread, so the menu is
            // current when this returns.
            Application.Current.Dispatcher.Invoke(() =>
            {
                selectionMenuItem.Items.Clear();
                foreach (var blocklist in AvailableItems)
                {
                    MenuItem m = new MenuItem();
                    m.Header = blocklist.name;
                    m.Command = ToggleSelectionCommand;
                    // The id as CommandParameter is how ToggleSelection and UpdateSelectedItems
                    // find a blocklist's entry; the fixed entries have no parameter and are
                    // skipped by both.
                    m.CommandParameter = blocklist.id;
                    m.IsChecked = selectedItems.Contains(blocklist.id);
                    m.StaysOpenOnClick = true;
                    m.IsCheckable = true;
                    selectionMenuItem.Items.Add(m);
                }
                // Layout after the blocklists: separator, Select All, Unselect All, separator,
                // Manage.
                selectionMenuItem.Items.Add(new Separator());
                selectionMenuItem.Items.Add(selectAllMenuItem);
                selectionMenuItem.Items.Add(unselectAllMenuItem);
                selectionMenuItem.Items.Add(new Separator());
                selectionMenuItem.Items.Add(manageMenuItem);
            });
        }
        public ICommand ToggleSelectionCommand => new DelegateCommand(ToggleSelection);

        /// <summary>
        /// Flips one id in the selected set, then syncs all checkmarks and saves the selection.
        /// </summary>
        private void ToggleSelection(object state)
        {
            Log.Debug("Selected Blocklist ID: " + state);
            if (state == null)
                return;
            var ID = (int)state;

            // The id is toggled only if the menu has an entry carrying it, so an id without an
            // entry leaves the set unchanged; Separators fail the exact MenuItem type test.
            foreach (var item in selectionMenuItem.Items)
            {
                if (item.GetType() == typeof(MenuItem))
                {
                    MenuItem tmp = item as MenuItem;
                    if (tmp.CommandParameter != null && (int)tmp.CommandParameter == ID)
                    {
                        if (selectedItems.Contains(ID))
                        {
                            selectedItems.Remove(ID);
                            break;
                        }
                        else
                        {
                            selectedItems.Add(ID);
                            break;
                        }
                    }
                }
            }
            // Runs even when nothing was toggled, so the checkmarks and the saved setting always
            // match the set.
            UpdateSelectedItems();
            SaveBlocklistsSelectedSetting();
        }

        private void UpdateSelectedItems()
        {
            // Sets each blocklist entry's IsChecked from the set; entries whose id is not in the
            // set are unchecked.
            Application.Current.Dispatcher.Invoke(() =>
            {
                foreach (var item in selectionMenuItem.Items)
                {
                    if (item.GetType() == typeof(MenuItem))
                    {
                        MenuItem tmp = item as MenuItem;
                        if (tmp.CommandParameter != null)
                        {
                            var ID = (int)tmp.CommandParameter;
                            tmp.IsChecked = selectedItems.Contains(ID);
                        }
                    }
                }
            });
        }
        /// <summary>
        /// CallerMemberName fills in the calling property's name, so the setters can call this
        /// without arguments.
        /// </summary>
        private void NotifyPropertyChanged([CallerMemberName] string propertyName = "")
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }

        private void SaveBlocklistsSelectedSetting()
        {
            // The ids are copied into an ArrayList, the type the BlocklistsSelected setting is
            // assigned.
            var newValueList = new ArrayList();
            foreach (var blocklist in SelectedItems)
                newValueList.Add(blocklist);
            try
            {
                // A save failure is reported; the selection then lives only in memory.
                Properties.Settings.Default.BlocklistsSelected = new ArrayList(newValueList);
                Properties.Settings.Default.Save();
            }
            catch (Exception e)
            {
                SentrySdk.CaptureException(e);
            }
        }
        /// <summary>
        /// Replaces the selectedItems field directly, so no PropertyChanged is raised and the menu
        /// is not touched; the login handler's UpdateBlocklistInfo call refreshes the checkmarks
        /// afterwards.
        /// </summary>
        private void LoadBlocklistsSelectedSetting()
        {
            ArrayList blocklistsSelected = null;
            try { blocklistsSelected = Properties.Settings.Default.BlocklistsSelected; }
            catch (Exception e)
            {
                SentrySdk.CaptureException(e);
            }
            // A failed or empty read leaves an empty selection.
            selectedItems = new HashSet<int>();
            if (blocklistsSelected != null)
            {
                try
                {
                    // Each entry is cast to int; an entry that is not an int throws and ends the
                    // loop, keeping the ids added before it.
                    foreach (var blocklist in blocklistsSelected)
                        selectedItems.Add((int)blocklist);
                }
                catch (Exception e)
                {
                    SentrySdk.CaptureException(e);
                }
            }
        }

        /// <summary>
        /// The optional sender and EventArgs parameters let this serve as an event handler as well
        /// as a plain call; a null result from the API leaves everything as it was.
        /// </summary>
        public async void UpdateBlocklistInfo(object sender = null, EventArgs e = null)
        {
            var blocklistList = await ApiService.GetBlocklist();
            if (blocklistList != null)
            {
                try
                {
                    // Goes through the setter, so the available list is written to settings and
                    // the menu is rebuilt before the selection is trimmed.
                    AvailableItems = blocklistList.filter_lists;
                    Log.Debug("Blocklists: " + AvailableItems);

                    HashSet<int> current = new HashSet<int>();

                    foreach (var blocklist in AvailableItems)
                        current.Add(blocklist.id);
                    // Drops selected ids the server no longer offers: selected {1, 5} with
                    // available ids {1, 2} leaves {1}.
                    SelectedItems.IntersectWith(current);
                    UpdateSelectedItems();
                    SaveBlocklistsSelectedSetting();
                }
                catch (Exception exception)
                {
                    // The serialized filter_lists are attached as a breadcrumb, so the captured
                    // exception carries the response that caused it.
                    SentrySdk.AddBreadcrumb(exception.Message, data: new Dictionary<string, string>
                    {
                        {
                            "response_content",
                            JsonConvert.SerializeObject(blocklistList.filter_lists)
                        }
                    });
                    SentrySdk.CaptureException(exception);
                }
            }
        }

        /// <summary>
        /// Shape of the blocklist response; the lowercase property names match the JSON keys by
        /// name.
        /// </summary>
        public class BlocklistList
        {
            public List<Blocklist> filter_lists { get; set; }
        }

        public class Blocklist
        {
            public bool enabled { get; set; }
            public int id { get; set; }
            public string name { get; set; }
            public string os { get; set; }
            public string timezone { get; set; }
            public int user_id { get; set; }
            [JsonProperty("curated_filters")]
            public List<CuratedFilter> CuratedFilters { get; set; }
            public override string ToString()
            {
                return "Blocklist: {ID: " + id + ", Name: " + name + "}";
            }
        }

        public class CuratedFilter
        {
            [JsonProperty("id")]
            public int Id { get; set; }
            [JsonProperty("name")]
            public string Name { get; set; }
        }

        /// <summary>
        /// Each access builds a new command; the constructor reads it once for its fixed menu
        /// entry.
        /// </summary>
        public ICommand SelectAllCommand => new DelegateCommand(s =>
        {
            // Selects every available id in a new set, which the setter accepts and uses to
            // refresh the checkmarks.
            SelectedItems = new HashSet<int>(AvailableItems.Select(it => it.id));
            SaveBlocklistsSelectedSetting();
        });

        public ICommand UnselectAllCommand => new DelegateCommand(s =>
        {
            SelectedItems = new HashSet<int>();
            SaveBlocklistsSelectedSetting();
        });

        public ICommand ManageBlocklistsCommand => new DelegateCommand(s =>
        {
            SentrySdk.AddBreadcrumb("Manage Freedom Clicked in App - Blocklist");
            // Opens the management page under RemoteConfig.FreedomURI in the default browser.
            PageLoader.OpenURL(RemoteConfig.FreedomURI + "freedom");
        });

        /// <summary>
        /// Each timer tick refetches the blocklists.
        /// </summary>
        private void InfoPollingTimer(object sender, EventArgs e)
        {
            LogHelper.LogAndTrackEvent("Blocklist called from polling");
            UpdateBlocklistInfo();
        }

        private void SessionManager_PropertyChanged(object s, PropertyChangedEventArgs e)
        {
            Log.Debug("SessionManager Notification: " + e.PropertyName);
            // The else belongs to the inner if, so only LoggedIn changes act and other property
            // names are ignored.
            if (e.PropertyName == nameof(SessionManager.LoggedIn))
                if (sessionManager.LoggedIn)
                {
                    infoPollingTimer.Start();
                    // Loads the saved selection before fetching, so the fetch can intersect it
                    // with the current blocklists and save the result.
                    LoadBlocklistsSelectedSetting();
                    LogHelper.LogAndTrackEvent("Blocklist called from logging in");
                    UpdateBlocklistInfo();
                }
                else
                {
                    infoPollingTimer.Stop();
                    // Cleared in place rather than through the setters, so no notification, menu
                    // rebuild or settings write follows.
                    availableItems.Clear();
                    selectedItems.Clear();
                }
        }

        private SmartDispatcherTimer infoPollingTimer;
    }
}
