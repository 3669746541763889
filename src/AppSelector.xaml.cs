/*
 * Lets the user pick desktop and UWP applications to block, using two dictionaries keyed by
 * application Id. selectedApplications is the working selection that the checkboxes edit, and
 * currentApplications is a copy of what was last saved to settings. The list is rebuilt from the
 * blocking repository's processes plus the saved selection on load, on refresh and whenever the
 * view model's SessionActive property changes. Saving first sends API add and delete calls for the
 * name differences between the two sets, then writes the selection to settings as JSON and closes
 * without the unsaved-changes prompt.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Navigation;
using System.Windows.Threading;
using FenreNix.Blocking.Repository;
using FenreNix.Models;
using FenreNix.Properties;
using FenreNix.Utilities;
using Newtonsoft.Json;
using MessageBox = System.Windows.MessageBox;

namespace FenreNix
{
    /// <summary>
    /// Interaction logic for AppSelector.xaml
    /// </summary>
    public partial class AppSelector : Window
    {
        /// <summary>
        /// Display rows keyed by Id. The first entry added for an Id wins, so a running process
        /// keeps its row over a saved entry with the same Id.
        /// </summary>
        Dictionary<string, WindowsApplicationDisplay> windowsApplications = new Dictionary<string, WindowsApplicationDisplay>();
        StatusViewModel statusViewModel;
        /// <summary>
        /// The working selection, filled from the JSON in settings. The reference is readonly, but
        /// its contents change on every checkbox toggle.
        /// </summary>
        private readonly Dictionary<string, WindowsApplication> selectedApplications;
        /// <summary>
        /// Snapshot of the last saved selection. SaveBlocklist replaces it with a new copy, so
        /// later edits to selectedApplications do not reach it.
        /// </summary>
        private Dictionary<string, WindowsApplication> currentApplications;
        /// <summary>
        /// Compares the keys as sets, so the order of checking does not count. Save is enabled
        /// whenever the selection differs from the last saved list.
        /// </summary>
        private bool pendingChanges => currentApplications.Keys.ToHashSet().SetEquals(selectedApplications.Keys) == false;
        private bool uwpApiAvailable = true;
        private IBlockingRepository blockingRepository = BlockingRepositoryFactory.Get();

        public AppSelector(StatusViewModel statusViewModel)
        {
            InitializeComponent();
            this.statusViewModel = statusViewModel;
            selectedApplications = JsonConvert.DeserializeObject<Dictionary<string, WindowsApplication>>(Settings.Default.BlockedWindowsApplications);
            // This is a separate copy rather than the same reference, so pendingChanges can tell
            // when the selection has been edited.
            currentApplications = new Dictionary<string, WindowsApplication>(selectedApplications);
            saveButton.IsEnabled = false;
            Closing += CloseWindow;

            // Listen for when session ends to re-enable checkboxes, until this window closes
            statusViewModel.PropertyChanged += StatusViewModel_PropertyChanged;
            // Unsubscribing on Closed stops the view model's event from holding and calling into
            // this window after it closes.
            Closed += (sender, e) => statusViewModel.PropertyChanged -= StatusViewModel_PropertyChanged;
        }

        // Update list if session becomes active or inactive
        private async void StatusViewModel_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "SessionActive")
            {
                await UpdateAppList();
            }
        }

        private async Task UpdateAppList()
        {
            // The list is rebuilt from scratch on each call, so Checked and Enabled are recomputed
            // against the current session state.
            windowsApplications.Clear();

            foreach (var process in await blockingRepository.GetProcesses())
            {
                // Non-UWP processes always take their icon from the executable path. UWP ones keep
                // the icon the repository supplied unless it is null.
                if (process.IsUWP == false || process.Icon == null)
                {
                    process.Icon = ExtractAssociatedIcon(process.Path);
                }
                CheckAndAddWindowsApplication(process);
            }

            // Saved selections are added after the processes so that blocked apps that are not
            // running still appear. An Id already listed from a process is skipped.
            foreach (var it in selectedApplications.Values)
            {
                CheckAndAddWindowsApplication(new WindowsApplicationDisplay
                {
                    Name = it.Name,
                    Path = it.Path,
                    AppUserModelId = it.AppUserModelId,
                    Icon = ExtractAssociatedIcon(it.Path)
                });
            }

            // The ItemsSource assignment runs through the application dispatcher, and the rows are
            // shown sorted by Name.
            Application.Current.Dispatcher.Invoke(new Action(() =>
            {
                listBox.ItemsSource = windowsApplications.Values.OrderBy(it => it.Name);
            }));
        }


        private void CheckAndAddWindowsApplication(WindowsApplicationDisplay windowsApplication)
        {
            windowsApplication.Checked = selectedApplications.ContainsKey(windowsApplication.Id);
            // A row is disabled only when it is selected, the session is active and app blocking
            // is on. For example, selected + active + BlockApps true gives Enabled false, and any
            // one of them false re-enables it.
            windowsApplication.Enabled = !selectedApplications.ContainsKey(windowsApplication.Id) || !statusViewModel.SessionActive || !SessionManager.Instance.BlockApps;

            // Rows with a blank name are dropped, and an Id already present is never replaced.
            if (!windowsApplications.ContainsKey(windowsApplication.Id) && !string.IsNullOrWhiteSpace(windowsApplication.Name))
            {
                windowsApplications.Add(windowsApplication.Id, windowsApplication);
            }
        }


        private void Hyperlink_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            PageLoader.OpenURL(e.Uri.AbsoluteUri);
            e.Handled = true;
        }

        /// <summary>
        /// Loaded once and shared as the fallback for every icon lookup.
        /// </summary>
        private static readonly ImageSource defaultIconImgSource = (ImageSource) new ImageSourceConverter().ConvertFromString("pack://application:,,,/Images/default-icon.png");

        private static ImageSource ExtractAssociatedIcon(string path)
        {
            var icon = defaultIconImgSource;
            // Any exception during extraction or conversion leaves icon as the default image.
            try
            {
                icon = System.Drawing.Icon.ExtractAssociatedIcon(path).ToImageSource();
            }
            catch {}

            // Freezing makes the image read-only and usable from any thread. The shared default is
            // frozen on its first use.
            if (icon.CanFreeze)
            {
                icon.Freeze();
            }

            return icon;
        }

        private async void saveButton_Click(object sender, RoutedEventArgs e)
        {
            // Order matters here: the API diff reads currentApplications before SaveBlocklist
            // overwrites it with the selection. Done the other way round, the two sets would match
            // and no updates would be sent.
            await SendAppListUpdates();
            SaveBlocklist();
            // Detaches the prompt handler so this close does not ask about unsaved changes.
            Closing -= CloseWindow;
            Close();
        }

        private void CheckBox_Changed(object sender, RoutedEventArgs e)
        {
            var checkBox = (CheckBox) e.Source;
            var application = (WindowsApplicationDisplay) checkBox.DataContext;
            if (checkBox.IsChecked == true)
            {
                selectedApplications[application.Id] = application;
            }
            else
            {
                // True only for apps in the last saved list. An app checked and then unchecked
                // during this same visit can always be removed.
                var strongBlocked = currentApplications.ContainsKey(application.Id);
                var block = SessionManager.Instance.BlockApps;
                // Unchecking a saved app while blocking is on is refused unless the view model
                // reports strong-mode items enabled.
                if (block & strongBlocked)
                {
                    if (!statusViewModel.StrongModeItemsEnabled)
                    {
                        // Puts the tick back so the row matches selectedApplications, which still
                        // holds the Id.
                        checkBox.IsChecked = true;
                        MessageBox.Show(
                            "With locked mode enabled, apps can not be unblocked until your app blocking session ends.",
                            "Freedom", MessageBoxButton.OK);
                    }
                    else
                    {
                        selectedApplications.Remove(application.Id);
                    }
                }
                else
                {
                    selectedApplications.Remove(application.Id);
                }
            }
            // pendingChanges compares key sets, so re-checking an app that was just unchecked
            // disables Save again.
            saveButton.IsEnabled = pendingChanges;
        }

        private void SaveBlocklist()
        {
            Settings.Default.BlockedWindowsApplications = JsonConvert.SerializeObject(selectedApplications);
            Settings.Default.Save();
            // A new copy, so the snapshot and the working selection stay independent after saving.
            currentApplications = new Dictionary<string, WindowsApplication>(selectedApplications);
            saveButton.IsEnabled = false;
        }

        private void CloseWindow(object sender, CancelEventArgs e)
        {
            // With no pending changes the close goes ahead. Otherwise answering No cancels it.
            if (!pendingChanges) return;

            if (MessageBox.Show("There are unsaved changes. Are you sure you want to close this window?", "Freedom", MessageBoxButton.YesNo) == MessageBoxResult.No) 
                e.Cancel = true;
        }

        private async Task SendAppListUpdates()
        {
            // The diff uses FormattedName, not Id. For example, saved {A,B} and selected {B,C}
            // sends an update for C and a delete for A. Except yields distinct names, so apps
            // sharing a name produce one call.
            var currentAppNames = currentApplications.Values.Select(it => it.FormattedName);
            var selectedAppNames = selectedApplications.Values.Select(it => it.FormattedName);

            var appsToDelete = currentAppNames.Except(selectedAppNames);
            var appsToAdd = selectedAppNames.Except(currentAppNames);
            var deviceId = SessionManager.Instance.DeviceID;
            // Calls are awaited one at a time. An exception from any call ends the loop and
            // propagates out before the settings are saved.
            foreach (string appName in appsToAdd.ToList())
            {
                await ApiService.AppUpdate(new AppUpdate { AppName = appName, DeviceId = deviceId });
            }
            foreach (string appName in appsToDelete.ToList())
            {
                await ApiService.AppDelete(appName);
            }
        }

        private async void Window_Loaded(object sender, RoutedEventArgs e)
        {
            await UpdateAppList();
        }

        private async void RefreshButton_Click(object sender, RoutedEventArgs e)
        {
            await UpdateAppList();
        }
    }
}
