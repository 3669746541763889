/*
 * Keeps the tray's Devices submenu in step with the account's device list and the user's chosen
 * devices. When SessionManager reports a login, the selected IDs saved in settings are loaded, a
 * polling timer starts, and UpdateDeviceInfo fetches the list. Each fetch replaces AvailableItems,
 * which rebuilds the submenu, and trims the selection to devices that still exist. Menu clicks
 * toggle one ID, or Select All and Unselect All replace the whole set; each path refreshes the
 * check marks and saves DevicesSelected. The selection lives in a HashSet of device IDs that other
 * code reads through SelectedItems.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using FenreNix.Utilities;
using Newtonsoft.Json;
using Sentry;
using Serilog;

namespace FenreNix
{
    public class DeviceSelectionViewModel : INotifyPropertyChanged
    {
        // View object references
        private SessionManager sessionManager;
        /// <summary>
        /// Backing field for SelectDevicesEnabled; this class only stores it and raises the change
        /// notification.
        /// </summary>
        private bool menuEnabled;
        private MenuItem selectionMenuItem;
        private MenuItem selectAllMenuItem;
        private MenuItem unselectAllMenuItem;
        private MenuItem manageMenuItem;
        // Data
        private List<Device> availableItems;
        /// <summary>
        /// IDs of chosen devices. It can hold IDs missing from availableItems until the next
        /// successful fetch intersects the two.
        /// </summary>
        private HashSet<int> selectedItems;

        // Polling for device status
        private SmartDispatcherTimer infoPollingTimer;

        /// <summary>
        /// Fills the given Devices submenu, refreshes it on login and on a timer.
        /// </summary>
        public DeviceSelectionViewModel(MenuItem selectionMenuItem)
        {
            sessionManager = SessionManager.Instance;
            this.selectionMenuItem = selectionMenuItem;
            selectAllMenuItem = new MenuItem { Header = "Select All", Command = SelectAllCommand, StaysOpenOnClick = true };
            unselectAllMenuItem = new MenuItem { Header = "Unselect All", Command = UnselectAllCommand, StaysOpenOnClick = true };
            manageMenuItem = new MenuItem { Header = "Manage Devices...", Command = ManageDevicesCommand };
            availableItems = new List<Device>();
            selectedItems = new HashSet<int>();
            // Started on login and stopped on logout in OnSessionChanged; each tick fetches the
            // device list again.
            infoPollingTimer = new SmartDispatcherTimer(DispatcherPriority.Normal) { Interval = Common.NormalUserInfoPollingInterval };
            infoPollingTimer.Tick += PollSelections;
            sessionManager.PropertyChanged += OnSessionChanged;
        }

        // Publics
        public bool SelectDevicesEnabled
        {
            get { return menuEnabled; }
            set
            {
                menuEnabled = value;
                this.NotifyPropertyChanged("SelectDevicesEnabled");
            }
        }

        /// <summary>
        /// Runs its body only while the FirstTimeMyDeviceSelected flag is set, and clears and saves
        /// the flag so it happens once. The ID is added straight to the set, so it is not written
        /// to DevicesSelected here; the UpdateSelectionMenu call that follows in OnSessionChanged
        /// shows its check mark.
        /// </summary>
        private void PreSelectMyDeviceIfFirstTime()
        {
            if (Properties.Settings.Default.FirstTimeMyDeviceSelected)
            {
                SelectedItems.Add(sessionManager.DeviceID);
                Properties.Settings.Default.FirstTimeMyDeviceSelected = false;
                Properties.Settings.Default.Save();
            }
        }

        public List<Device> AvailableItems
        {
            get { return availableItems; }
            set
            {
                // Reference comparison: assigning the same list object does nothing, but each
                // fetch supplies a new list, so the menu is rebuilt even when the contents are
                // equal.
                if (availableItems != value)
                {
                    availableItems = value;

                    // Save for reference on next application start
                    ArrayList SaveItemTmp = new ArrayList();
                    foreach (Device item in availableItems)
                    {
                        // Stored as "id:name", for example "42:Laptop" for device 42 named Laptop.
                        SaveItemTmp.Add(item.id + ":" + item.name);
                    }

                    // The new value is written to disk only when some later Settings.Save call
                    // runs, such as the one in SaveDevicesSelectedSetting.
                    Properties.Settings.Default.DevicesAvailable = SaveItemTmp;
                    this.UpdateSelectionMenu();
                    this.NotifyPropertyChanged("AvailableItems");
                }
            }
        }

        public HashSet<int> SelectedItems
        {
            get { return selectedItems; }
            set
            {
                // Only replacing the whole set runs this setter, which also saves it. Add and
                // Remove on the existing set do not, so those callers must call
                // UpdateSelectedItems and SaveDevicesSelectedSetting themselves.
                if (selectedItems != value)
                {
                    selectedItems = value;
                    this.UpdateSelectedItems();
                    this.SaveDevicesSelectedSetting();
                    this.NotifyPropertyChanged("SelectedItems");
                }
            }
        }

        public void UpdateSelectionMenu()
        {
            // Invoke runs the rebuild on the UI thread and waits for it to finish. Clearing first
            // drops every old entry, and the fixed items are appended again after the devices.
            Application.Current.Dispatcher.Invoke(delegate
            {
                // Clear each menu, preserving "Manage Devices"
                selectionMenuItem.Items.Clear();
                
                foreach (Device device in this.AvailableItems)
                {
                    MenuItem menuItem = new MenuItem();
                    menuItem.Header = device.name;
                    menuItem.StaysOpenOnClick = true;
                    // The current machine gets a suffix, so "Office PC" is shown as "Office PC
                    // (This Computer)".
                    if (device.id == sessionManager.DeviceID)
                    {
                        menuItem.Header = menuItem.Header?.ToString() + " (This Computer)";
                    }
                    // Bind xaml commands to this controller, e.g. CommandsInMenusSample
                    menuItem.Command = this.ToggleSelectionCommand;
                    // The device ID is stored as a boxed int. ToggleSelection and
                    // UpdateSelectedItems unbox it with (int), and they use a null parameter to
                    // skip the separators and fixed items.
                    menuItem.CommandParameter = device.id;
                    // Check marks reflect selectedItems at the moment the menu is built.
                    menuItem.IsChecked = selectedItems.Contains(device.id);
                    // Set check marks based on the selected ID's stored
                    selectionMenuItem.Items.Add(menuItem);
                }

                // Keep Manage Devices at the end of the list
                selectionMenuItem.Items.Add(new Separator());
                selectionMenuItem.Items.Add(selectAllMenuItem);
                selectionMenuItem.Items.Add(unselectAllMenuItem);
                selectionMenuItem.Items.Add(new Separator());
                selectionMenuItem.Items.Add(manageMenuItem);
            });
        }

        public ICommand ToggleSelectionCommand
        {
            // A new DelegateCommand is created on each read; each device menu item gets its own
            // instance.
            get { return new DelegateCommand(this.ToggleSelection); }
        }

        /// <summary>
        /// state is the boxed device ID from the clicked item. The set changes only if a menu item
        /// with that ID is found, but the check marks are refreshed and the selection saved either
        /// way.
        /// </summary>
        private void ToggleSelection(object state)
        {
            Log.Debug("Selected Device ID: " + state);

            if (state == null)
            {
                return;
            }

            int deviceId = (int) state;

            foreach (object menuOption in selectionMenuItem.Items)
            {
                // The exact type test skips Separators; the fixed items pass it but have no
                // CommandParameter.
                if (menuOption.GetType() == typeof(MenuItem))
                {
                    MenuItem m = menuOption as MenuItem;
                    if (m.CommandParameter != null && (int) m.CommandParameter == deviceId)
                    {
                        if (SelectedItems.Contains(deviceId))
                        {
                            SelectedItems.Remove(deviceId);
                        }
                        else
                        {
                            SelectedItems.Add(deviceId);
                        }

                        // Stops at the first matching item, so an ID listed twice is toggled only
                        // once.
                        break;
                    }
                }
            }

            this.UpdateSelectedItems();
            this.SaveDevicesSelectedSetting();
        }

        /// <summary>
        /// Resets every device item's check mark from SelectedItems without rebuilding the menu,
        /// and runs on the UI thread through Invoke.
        /// </summary>
        private void UpdateSelectedItems()
        {
            Application.Current.Dispatcher.Invoke(delegate
            {
                // Update the menu item states
                foreach (object menuOption in selectionMenuItem.Items)
                {
                    if (menuOption.GetType() == typeof(MenuItem))
                    {
                        MenuItem m = menuOption as MenuItem;
                        if (m.CommandParameter != null)
                        {
                            int deviceId = (int) m.CommandParameter;
                            m.IsChecked = SelectedItems.Contains(deviceId);
                        }
                    }
                }
            });
        }

        /*
         * Save the selection of Devices
         */
        private void SaveDevicesSelectedSetting()
        {
            // The setting is typed as ArrayList, so the IDs are copied out of the HashSet first.
            ArrayList tmpIDs = new ArrayList();
            foreach (int deviceID in SelectedItems)
            {
                tmpIDs.Add(deviceID);
            }
            try
            {
                Properties.Settings.Default.DevicesSelected =
                    new ArrayList(tmpIDs);
                Properties.Settings.Default.Save();
            }
            catch (Exception e)
            {
                // A failed save is reported to Sentry and not rethrown; the in-memory selection
                // keeps the change.
                SentrySdk.CaptureException(e);
            }
        }

        /// <summary>
        /// Assigns the field directly instead of going through SelectedItems, so nothing is saved,
        /// no notification is raised and the check marks are not updated here. The following
        /// UpdateDeviceInfo call takes care of that.
        /// </summary>
        private void LoadDevicesSelectedSetting()
        {
            ArrayList tmpIDs = null;
            try
            {
                if (Properties.Settings.Default.DevicesSelected != null)
                {
                    tmpIDs = Properties.Settings.Default.DevicesSelected;
                }
            }
            catch (Exception e1)
            {
                SentrySdk.CaptureException(e1);
            }

            selectedItems = new HashSet<int>();
            if (tmpIDs != null)
            {
                try
                {
                    // Each element is unboxed to int. A non-int element throws at that point, so
                    // only the IDs before it are kept, for example 3 from [3, "x", 5].
                    foreach (int device in tmpIDs)
                    {
                        selectedItems.Add(device);
                    }
                }
                catch (Exception e2)
                {
                    SentrySdk.CaptureException(e2);
                }
            }
        }


        // Notifications
        public event PropertyChangedEventHandler PropertyChanged;

        private void NotifyPropertyChanged([CallerMemberName] string propertyName = "")
        {
            if (this.PropertyChanged != null)
            {
                this.PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        //
        // API
        //
        public async void UpdateDeviceInfo(Object sender = null, EventArgs e = null)
        {
            // A null response leaves the list, the selection and the menu as they were.
            DeviceList deviceInfoResponse = await ApiService.GetDeviceList();

            if (deviceInfoResponse != null)
            {
                try
                {
                    // Going through the setter rebuilds the menu and stores the "id:name" list.
                    AvailableItems = deviceInfoResponse.devices;
                    Log.Debug("Devices: " + AvailableItems);
                    HashSet<int> deviceIDs = new HashSet<int>();
                    foreach (Device item in AvailableItems)
                    {
                        deviceIDs.Add(item.id);
                    }

                    // Get currently selected items from settings and intersect with available
                    if (Properties.Settings.Default.DevicesSelected != null)
                    {
                        // The test is on the saved setting, not the in-memory set. For example, a
                        // selection of {1, 2, 9} against fetched devices {1, 2, 3} becomes {1, 2},
                        // which is then saved.
                        SelectedItems.IntersectWith(deviceIDs);
                        // Refresh the selection view
                        this.UpdateSelectedItems();
                        // Save these as our new selection list
                        this.SaveDevicesSelectedSetting();
                    }
                    else
                    {
                        // Preselect this device if it is available initally and no others are selected
                        if (sessionManager.DeviceID != 0 && deviceIDs.Contains(sessionManager.DeviceID))
                        {
                            // Reached only when no selection was ever saved and this machine is in
                            // the list; saving here creates the setting, so later fetches take the
                            // intersect path.
                            SelectedItems.Add(sessionManager.DeviceID);
                            this.UpdateSelectedItems();
                            this.SaveDevicesSelectedSetting();
                        }
                    }
                }
                catch (Exception ex)
                {
                    // The failing response is serialized into the breadcrumb so that the captured
                    // exception carries it.
                    SentrySdk.AddBreadcrumb(
                        ex.Message,
                        data: new Dictionary<string, string>
                        {
                            ["response_content"] = JsonConvert.SerializeObject(deviceInfoResponse)
                        });
                    SentrySdk.CaptureException(ex);
                }
            }
        }
        
        // Menu
        public ICommand SelectAllCommand
        {
            get
            {
                return new DelegateCommand(delegate(object s)
                {
                    HashSet<int> deviceIds = new HashSet<int>();
                    foreach (Device item in this.AvailableItems)
                    {
                        deviceIds.Add(item.id);
                    }

                    // Assigning a new set runs the setter, which refreshes the check marks, saves
                    // and notifies.
                    this.SelectedItems = deviceIds;
                });
            }
        }

        public ICommand UnselectAllCommand
        {
            get
            {
                // Same path as Select All, with an empty set.
                return new DelegateCommand(delegate(object s) { this.SelectedItems = new HashSet<int>(); });
            }
        }

        public ICommand ManageDevicesCommand
        {
            get
            {
                return new DelegateCommand(delegate(object s)
                {
                    SentrySdk.AddBreadcrumb(
                        message: "Manage Freedom Clicked in App - Devices"
                    );
                    PageLoader.OpenURL(
                        RemoteConfig.FreedomURI + "freedom"
                    );
                });
            }
        }

        // Many helper classes map to response JSON
        public class DeviceList
        {
            /// <summary>
            /// Property names are lowercase so that they match the response JSON fields.
            /// </summary>
            public List<Device> devices { get; set; }
        }

        public class Device
        {
            public bool enabled { get; set; }
            public int id { get; set; }
            public string name { get; set; }
            public string os { get; set; }
            public string timezone { get; set; }
            public int user_id { get; set; }

            public override string ToString()
            {
                return "Device: {ID: " + this.id.ToString() + ", Name: " + this.name + "}";
            }
        }
        
        /// <summary>
        /// Timer tick handler. It logs an event and starts a fetch without awaiting it.
        /// </summary>
        private void PollSelections(Object sender, EventArgs e)
        {
            LogHelper.LogAndTrackEvent(eventName: "Devices called from polling");
            this.UpdateDeviceInfo();
        }
        
        // Properties
        private void OnSessionChanged(object s, PropertyChangedEventArgs e)
        {
            Log.Debug("SessionManager Notification: " + e.PropertyName);
            // Only "LoggedIn" and "DeviceID" changes are acted on; other property names fall
            // through.
            switch (e.PropertyName)
            {
                case "LoggedIn":
                    if (sessionManager.LoggedIn)
                    {
                        // Load available Devices on login
                        infoPollingTimer.Start();
                        // The saved selection is loaded before the fetch so that the intersect
                        // step trims it and does not start from empty.
                        this.LoadDevicesSelectedSetting();
                        LogHelper.LogAndTrackEvent(eventName: "Devices called from logging in");
                        this.UpdateDeviceInfo();
                    }
                    else
                    {
                        // Stop polling for device info and reset lists
                        infoPollingTimer.Stop();
                        // Clear is called on the existing collections, not through the setters, so
                        // the saved settings and the visible menu are left as they were.
                        availableItems.Clear();
                        selectedItems.Clear();
                    }

                    break;
                case "DeviceID":
                    // A DeviceID of 0 is treated as not yet known, so nothing is preselected and
                    // the menu is not rebuilt.
                    if (sessionManager.DeviceID != 0)
                    {
                        // Set ourselves to be selected if this is our first time viewing this setting
                        PreSelectMyDeviceIfFirstTime();
                        this.UpdateSelectionMenu();
                    }

                    break;
            }
        }
    }
}
