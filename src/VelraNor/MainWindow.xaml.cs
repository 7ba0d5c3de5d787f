/*
 * Loads shared settings and ten description lists, binds them to the grids, and keeps the window
 * in step with the local service. Settings come from SettingsStore, become the DataContext and are
 * copied into process-wide statics (MillerFileProcessor.MillerExe, Flow.DatabaseManager,
 * Flow.EmailManager) on both load and save. Window-level routed handlers catch any text, toggle or
 * selection change and restart a one-second debounce timer; when it fires, settings are saved and
 * the service is asked to reload them. A three-second timer polls the service for the monitoring
 * state and logs. Description lists are edited in memory and written to disk only by the Save
 * buttons.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using Newtonsoft.Json;

namespace VelraNor;

/// <summary>
/// Interface de configuration de VelraNor : cette fenêtre édite les réglages
/// (partagés via <see cref="Paths"/>), affiche les journaux en direct et pilote
/// le service en HTTP (localhost:8420).
/// </summary>
public partial class MainWindow : Window
{
    /// <summary>
    /// One shared client for all service calls, so relative routes such as "/api/status" resolve
    /// against this base address; the five-second timeout bounds how long a poll or command waits
    /// when the service does not answer.
    /// </summary>
    private static readonly HttpClient ServiceHttpClient = new HttpClient { BaseAddress = new Uri("http://localhost:8420"), Timeout = TimeSpan.FromSeconds(5) };
    /// <summary>
    /// Case-insensitive matching lets the service's JSON property names bind to ServiceStatus and
    /// LogRow members whatever their letter case.
    /// </summary>
    private static readonly System.Text.Json.JsonSerializerOptions ServiceJsonOptions = new System.Text.Json.JsonSerializerOptions { PropertyNameCaseInsensitive = true };

    /// <summary>
    /// Nullable because it is created in the constructor after LoadSettings has run;
    /// ScheduleAutoSave uses ?. for that reason.
    /// </summary>
    private DispatcherTimer? autoSaveTimer;
    /// <summary>
    /// Last monitoring state reported by the service; it is written only in RefreshFromServiceAsync
    /// and decides which of Start/Stop is enabled.
    /// </summary>
    private bool watching;

    /// <summary>
    /// Assigned once in the constructor and never replaced, because each grid's ItemsSource points
    /// at these exact instances; loading and editing change their contents in place.
    /// </summary>
    private ObservableCollection<FieldDescription> BatchFields { get; set; } = default!;
    private ObservableCollection<FieldDescription> HeaderFields { get; set; } = default!;
    private ObservableCollection<FieldDescription> Header2Fields { get; set; } = default!;
    private ObservableCollection<FieldDescription> DetailFields { get; set; } = default!;
    private ObservableCollection<FieldDescription> TelratroXLSXFields { get; set; } = default!;
    private ObservableCollection<PrestationDescription> TelratroXLSXPrestations { get; set; } = default!;
    private ObservableCollection<FieldDescription> RenveroXLSXFields { get; set; } = default!;
    private ObservableCollection<FieldDescription> RenveroCSVFields { get; set; } = default!;
    private ObservableCollection<PrestationDescription> RenveroXLSXPrestations { get; set; } = default!;
    private ObservableCollection<PrestationDescription> RenveroCSVPrestations { get; set; } = default!;
    
    /// <summary>
    /// Starts as defaults and is swapped for the stored settings when SettingsStore.Load returns
    /// one; the same object is then edited through bindings and saved.
    /// </summary>
    private Settings settings = new Settings();

    /// <summary>
    /// True until the window's Loaded event, so change events raised while controls receive their
    /// first bound values do not schedule a save.
    /// </summary>
    private bool initializing = true;

    public MainWindow()
    {
        // Must run first: the named grids and buttons used below exist only after it.
        InitializeComponent();
        // Runs before the DataContext is set so that bindings attach to the loaded settings
        // object; reversing the two would bind controls to the default instance while saves write
        // the loaded one.
        LoadSettings();
        DataContext = settings;
        BatchFields = new ObservableCollection<FieldDescription>();
        HeaderFields = new ObservableCollection<FieldDescription>();
        Header2Fields = new ObservableCollection<FieldDescription>();
        DetailFields = new ObservableCollection<FieldDescription>();
        TelratroXLSXFields = new ObservableCollection<FieldDescription>();
        TelratroXLSXPrestations = new ObservableCollection<PrestationDescription>();
        RenveroXLSXFields = new ObservableCollection<FieldDescription>();
        RenveroCSVFields = new ObservableCollection<FieldDescription>();
        RenveroXLSXPrestations = new ObservableCollection<PrestationDescription>();
        RenveroCSVPrestations = new ObservableCollection<PrestationDescription>();
        BatchFieldsGrid.ItemsSource = BatchFields;
        HeaderFieldsGrid.ItemsSource = HeaderFields;
        Header2FieldsGrid.ItemsSource = Header2Fields;
        DetailFieldsGrid.ItemsSource = DetailFields;
        TelratroXLSXFieldsGrid.ItemsSource = TelratroXLSXFields;
        TelratroXLSXPrestationsGrid.ItemsSource = TelratroXLSXPrestations;
        RenveroXLSXFieldsGrid.ItemsSource = RenveroXLSXFields;
        RenveroCSVFieldsGrid.ItemsSource = RenveroCSVFields;
        RenveroXLSXPrestationsGrid.ItemsSource = RenveroXLSXPrestations;
        RenveroCSVPrestationsGrid.ItemsSource = RenveroCSVPrestations;
    
        // Called after every ItemsSource is set; it fills the bound collections in place, so the
        // grids show the loaded rows without rebinding.
        LoadFieldDescriptions();

        // Suivi du service VelraNor : journaux et état de surveillance
        // relayés depuis le service.
        var monitorTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(3) };
        // Errors cannot escape this async lambda because RefreshFromServiceAsync catches
        // everything, leaving the previous display in place when the service is down.
        monitorTimer.Tick += async (s, e) => await RefreshFromServiceAsync();
        monitorTimer.Start();

        // Vérifie la disponibilité d'une mise à jour toutes les 2 heures.
        var updateTimer = new DispatcherTimer { Interval = TimeSpan.FromHours(2) };
        updateTimer.Tick += async (s, e) => await CheckForUpdateAsync();
        updateTimer.Start();
        // The timer's first tick comes only after two hours, so one check is started now; the task
        // is discarded because CheckForUpdateAsync handles its own errors.
        _ = CheckForUpdateAsync();

        // Auto-sauvegarde des réglages avec anti-rebond (debounce).
        autoSaveTimer = new DispatcherTimer();
        autoSaveTimer.Interval = TimeSpan.FromSeconds(1);
        // Debounce: every change restarts the timer, and the tick stops it before saving, so a
        // burst of edits yields one save. Example: edits at 0.0 s, 0.4 s and 0.9 s restart the
        // countdown each time, giving a single save at about 1.9 s.
        autoSaveTimer.Tick += (s, e) =>
        {
            autoSaveTimer.Stop();
            SaveSettings();
        };

        // The final true (handledEventsToo) makes these handlers fire even for events the TextBox,
        // CheckBox or grid already marked handled. SelectionChanged also bubbles from the
        // DataGrids and the TabControl, so selecting a row or switching tabs schedules a settings
        // save too.
        AddHandler(System.Windows.Controls.Primitives.TextBoxBase.TextChangedEvent, new System.Windows.Controls.TextChangedEventHandler(OnFieldTextChanged), true);
        AddHandler(System.Windows.Controls.Primitives.ToggleButton.CheckedEvent, new RoutedEventHandler(OnFieldToggled), true);
        AddHandler(System.Windows.Controls.Primitives.ToggleButton.UncheckedEvent, new RoutedEventHandler(OnFieldToggled), true);
        AddHandler(System.Windows.Controls.Primitives.Selector.SelectionChangedEvent, new System.Windows.Controls.SelectionChangedEventHandler(OnFieldSelectionChanged), true);

        // Auto-save is enabled only from here; any change before the window has loaded is ignored.
        Loaded += (s, e) => initializing = false;
    }

    private void OnFieldTextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
    {
        ScheduleAutoSave();
    }

    private void OnFieldToggled(object sender, RoutedEventArgs e)
    {
        ScheduleAutoSave();
    }

    private void OnFieldSelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        ScheduleAutoSave();
    }

    private void ScheduleAutoSave()
    {
        // Skips scheduling during startup; the settings check guards the case where no settings
        // object is present.
        if (initializing || settings is null) return;
        // Stop followed by Start resets the one-second countdown instead of letting an earlier
        // tick fire mid-edit.
        autoSaveTimer?.Stop();
        autoSaveTimer?.Start();
    }


    private async Task CheckForUpdateAsync()
    {
        try
        {
            // This method only ever makes the banner visible; a later check that finds no update
            // does not hide it.
            if (await UpdateChecker.IsUpdateAvailableAsync())
            {
                UpdateNotificationBorder.Visibility = Visibility.Visible;
            }
        }
        catch (Exception ex)
        {
            // Failures are logged only when a DatabaseManager has been configured; otherwise the
            // null-conditional call drops them silently.
            Flow.DatabaseManager?.LogProcessedFile("Application", "UpdateCheck", new LogEntry(ex.ToString(), LogEntry.LogLevel.Error));
        }
    }

    /// <summary>
    /// Recharge l'état affiché depuis le service (HTTP localhost:8420) :
    /// état de surveillance d'un côté, journaux de l'autre. Si le service
    /// est injoignable, l'affichage reste tel quel.
    /// </summary>
    private async Task RefreshFromServiceAsync()
    {
        try
        {
            // Status and logs share one try block, so if the status request fails the logs are not
            // fetched on that tick either.
            var status = await ServiceHttpClient.GetFromJsonAsync<ServiceStatus>("/api/status", ServiceJsonOptions);
            if (status is not null)
            {
                // The two buttons are kept mutually exclusive from the service's own state rather
                // than from local clicks.
                watching = status.Watching;
                StartButton.IsEnabled = !watching;
                StopButton.IsEnabled = watching;
            }

            // The limit parameter is passed as-is to the service; the whole grid source is
            // replaced by the new list on each successful poll.
            var logs = await ServiceHttpClient.GetFromJsonAsync<List<LogRow>>("/api/logs?limit=100", ServiceJsonOptions);
            if (logs is not null)
            {
                // A null body leaves the previous rows on screen rather than clearing the grid.
                EntriesDataGrid.ItemsSource = logs;
            }
        }
        catch (Exception)
        {
            // Service indisponible : on conserve l'affichage courant.
        }
    }

    private async void GetPublicIpButton_Click(object sender, RoutedEventArgs e)
    {
        // GetPublicIpAddress never throws, so the text shows either the address or an "Erreur :
        // ..." message after the prefix.
        string ip = await GetPublicIpAddress();
        PublicIpTextBlock.Text = "Votre adresse IP publique est : " + ip;
    }

    private async void StartMonitoring_Click(object sender, RoutedEventArgs e)
    {
        // After the command, an immediate refresh updates the buttons now instead of waiting up to
        // three seconds for the next poll; the message reflects only the command's result.
        bool ok = await PostServiceCommandAsync("/api/watching/start");
        await RefreshFromServiceAsync();
        MessageBox.Show(ok ? "Surveillance démarrée." : "Le service VelraNor est injoignable.");
    }

    private async void StopMonitoring_Click(object sender, RoutedEventArgs e)
    {
        // Same sequence as starting: command, immediate refresh, then a message based on the
        // command's outcome.
        bool ok = await PostServiceCommandAsync("/api/watching/stop");
        await RefreshFromServiceAsync();
        MessageBox.Show(ok ? "Surveillance arrêtée." : "Le service VelraNor est injoignable.");
    }

    private async Task<bool> PostServiceCommandAsync(string route)
    {
        try
        {
            // No request body is sent; the route alone selects the action.
            var response = await ServiceHttpClient.PostAsync(route, null);
            // A non-success status counts as failure just like an exception, so callers get false
            // for both a refused command and an unreachable service.
            return response.IsSuccessStatusCode;
        }
        catch (Exception)
        {
            return false;
        }
    }

    private async Task<string> GetPublicIpAddress()
    {
        // A separate client is used here because the shared one is bound to the local service
        // address; this one is disposed when the method returns.
        using var client = new HttpClient();
        try
        {
            var response = await client.GetAsync("https://api.ipify.org");
            response.EnsureSuccessStatusCode();
            // The endpoint answers with the address as plain text, so the body is returned
            // unchanged.
            return await response.Content.ReadAsStringAsync();
        }
        catch (Exception ex)
        {
            return "Erreur : " + ex.Message;
        }
    }
    
    /// <summary>
    /// The type pattern ignores both an empty selection and any selected row that is not a
    /// FieldDescription.
    /// </summary>
    private void RemoveBatchField_Click(object sender, RoutedEventArgs e)
    {
        if (BatchFieldsGrid.SelectedItem is FieldDescription selected)
        {
            BatchFields.Remove(selected);
        }
    }

    /// <summary>
    /// SelectedIndex is -1 with no selection, so index &gt; 0 excludes both that and the first row;
    /// for example index 2 moves to 1.
    /// </summary>
    private void MoveBatchFieldUp_Click(object sender, RoutedEventArgs e)
    {
        var index = BatchFieldsGrid.SelectedIndex;
        if (index > 0)
        {
            BatchFields.Move(index, index - 1);
        }
    }

    /// <summary>
    /// index &lt; Count - 1 refuses the last row; with three items, indexes 0 and 1 can move down
    /// but 2 cannot.
    /// </summary>
    private void MoveBatchFieldDown_Click(object sender, RoutedEventArgs e)
    {
        var index = BatchFieldsGrid.SelectedIndex;
        if (index >= 0 && index < BatchFields.Count - 1)
        {
            BatchFields.Move(index, index + 1);
        }
    }

    /// <summary>
    /// Header, second header and detail handlers repeat the batch logic, each bound to its own grid
    /// and collection.
    /// </summary>
    private void RemoveHeaderField_Click(object sender, RoutedEventArgs e)
    {
        if (HeaderFieldsGrid.SelectedItem is FieldDescription selected)
        {
            HeaderFields.Remove(selected);
        }
    }

    private void MoveHeaderFieldUp_Click(object sender, RoutedEventArgs e)
    {
        var index = HeaderFieldsGrid.SelectedIndex;
        if (index > 0)
        {
            HeaderFields.Move(index, index - 1);
        }
    }

    private void MoveHeaderFieldDown_Click(object sender, RoutedEventArgs e)
    {
        var index = HeaderFieldsGrid.SelectedIndex;
        if (index >= 0 && index < HeaderFields.Count - 1)
        {
            HeaderFields.Move(index, index + 1);
        }
    }

    private void RemoveHeader2Field_Click(object sender, RoutedEventArgs e)
    {
        if (Header2FieldsGrid.SelectedItem is FieldDescription selected)
        {
            Header2Fields.Remove(selected);
        }
    }

    private void MoveHeader2FieldUp_Click(object sender, RoutedEventArgs e)
    {
        var index = Header2FieldsGrid.SelectedIndex;
        if (index > 0)
        {
            Header2Fields.Move(index, index - 1);
        }
    }

    private void MoveHeader2FieldDown_Click(object sender, RoutedEventArgs e)
    {
        var index = Header2FieldsGrid.SelectedIndex;
        if (index >= 0 && index < Header2Fields.Count - 1)
        {
            Header2Fields.Move(index, index + 1);
        }
    }

    private void RemoveDetailField_Click(object sender, RoutedEventArgs e)
    {
        if (DetailFieldsGrid.SelectedItem is FieldDescription selected)
        {
            DetailFields.Remove(selected);
        }
    }

    private void MoveDetailFieldUp_Click(object sender, RoutedEventArgs e)
    {
        var index = DetailFieldsGrid.SelectedIndex;
        if (index > 0)
        {
            DetailFields.Move(index, index - 1);
        }
    }

    private void MoveDetailFieldDown_Click(object sender, RoutedEventArgs e)
    {
        var index = DetailFieldsGrid.SelectedIndex;
        if (index >= 0 && index < DetailFields.Count - 1)
        {
            DetailFields.Move(index, index + 1);
        }
    }

    /// <summary>
    /// The per-format Telratro and Renvero field handlers follow the same remove and move rules
    /// against their own grids.
    /// </summary>
    private void RemoveTelratroXLSXField_Click(object sender, RoutedEventArgs e)
    {
        if (TelratroXLSXFieldsGrid.SelectedItem is FieldDescription selected)
        {
            TelratroXLSXFields.Remove(selected);
        }
    }

    private void MoveTelratroXLSXFieldUp_Click(object sender, RoutedEventArgs e)
    {
        var index = TelratroXLSXFieldsGrid.SelectedIndex;
        if (index > 0)
        {
            TelratroXLSXFields.Move(index, index - 1);
        }
    }

    private void MoveTelratroXLSXFieldDown_Click(object sender, RoutedEventArgs e)
    {
        var index = TelratroXLSXFieldsGrid.SelectedIndex;
        if (index >= 0 && index < TelratroXLSXFields.Count - 1)
        {
            TelratroXLSXFields.Move(index, index + 1);
        }
    }

    /// <summary>
    /// Prestation handlers match on PrestationDescription, so they act only on rows of that type.
    /// </summary>
    private void RemoveTelratroXLSXPrestation_Click(object sender, RoutedEventArgs e)
    {
        if (TelratroXLSXPrestationsGrid.SelectedItem is PrestationDescription selected)
        {
            TelratroXLSXPrestations.Remove(selected);
        }
    }

    private void MoveTelratroXLSXPrestationUp_Click(object sender, RoutedEventArgs e)
    {
        var index = TelratroXLSXPrestationsGrid.SelectedIndex;
        if (index > 0)
        {
            TelratroXLSXPrestations.Move(index, index - 1);
        }
    }

    private void MoveTelratroXLSXPrestationDown_Click(object sender, RoutedEventArgs e)
    {
        var index = TelratroXLSXPrestationsGrid.SelectedIndex;
        if (index >= 0 && index < TelratroXLSXPrestations.Count - 1)
        {
            TelratroXLSXPrestations.Move(index, index + 1);
        }
    }

    private void RemoveRenveroXLSXField_Click(object sender, RoutedEventArgs e)
    {
        if (RenveroXLSXFieldsGrid.SelectedItem is FieldDescription selected)
        {
            RenveroXLSXFields.Remove(selected);
        }
    }

    private void MoveRenveroXLSXFieldUp_Click(object sender, RoutedEventArgs e)
    {
        var index = RenveroXLSXFieldsGrid.SelectedIndex;
        if (index > 0)
        {
            RenveroXLSXFields.Move(index, index - 1);
        }
    }

    private void MoveRenveroXLSXFieldDown_Click(object sender, RoutedEventArgs e)
    {
        var index = RenveroXLSXFieldsGrid.SelectedIndex;
        if (index >= 0 && index < RenveroXLSXFields.Count - 1)
        {
            RenveroXLSXFields.Move(index, index + 1);
        }
    }

    private void RemoveRenveroXLSXPrestation_Click(object sender, RoutedEventArgs e)
    {
        if (RenveroXLSXPrestationsGrid.SelectedItem is PrestationDescription selected)
        {
            RenveroXLSXPrestations.Remove(selected);
        }
    }

    private void MoveRenveroXLSXPrestationUp_Click(object sender, RoutedEventArgs e)
    {
        var index = RenveroXLSXPrestationsGrid.SelectedIndex;
        if (index > 0)
        {
            RenveroXLSXPrestations.Move(index, index - 1);
        }
    }

    private void MoveRenveroXLSXPrestationDown_Click(object sender, RoutedEventArgs e)
    {
        var index = RenveroXLSXPrestationsGrid.SelectedIndex;
        if (index >= 0 && index < RenveroXLSXPrestations.Count - 1)
        {
            RenveroXLSXPrestations.Move(index, index + 1);
        }
    }

    private void RemoveRenveroCSVField_Click(object sender, RoutedEventArgs e)
    {
        if (RenveroCSVFieldsGrid.SelectedItem is FieldDescription selected)
        {
            RenveroCSVFields.Remove(selected);
        }
    }

    private void MoveRenveroCSVFieldUp_Click(object sender, RoutedEventArgs e)
    {
        var index = RenveroCSVFieldsGrid.SelectedIndex;
        if (index > 0)
        {
            RenveroCSVFields.Move(index, index - 1);
        }
    }

    private void MoveRenveroCSVFieldDown_Click(object sender, RoutedEventArgs e)
    {
        var index = RenveroCSVFieldsGrid.SelectedIndex;
        if (index >= 0 && index < RenveroCSVFields.Count - 1)
        {
            RenveroCSVFields.Move(index, index + 1);
        }
    }

    private void RemoveRenveroCSVPrestation_Click(object sender, RoutedEventArgs e)
    {
        if (RenveroCSVPrestationsGrid.SelectedItem is PrestationDescription selected)
        {
            RenveroCSVPrestations.Remove(selected);
        }
    }

    private void MoveRenveroCSVPrestationUp_Click(object sender, RoutedEventArgs e)
    {
        var index = RenveroCSVPrestationsGrid.SelectedIndex;
        if (index > 0)
        {
            RenveroCSVPrestations.Move(index, index - 1);
        }
    }

    private void MoveRenveroCSVPrestationDown_Click(object sender, RoutedEventArgs e)
    {
        var index = RenveroCSVPrestationsGrid.SelectedIndex;
        if (index >= 0 && index < RenveroCSVPrestations.Count - 1)
        {
            RenveroCSVPrestations.Move(index, index + 1);
        }
    }

    /// <summary>
    /// Every tab's Save button calls this, and it writes all ten files whatever tab is open. If one
    /// write throws, the later files are not written and the confirmation is not shown.
    /// </summary>
    private void SaveFieldDescriptions_Click(object sender, RoutedEventArgs e)
    {
        SaveFieldDescriptions("fields_batch.json", BatchFields);
        SaveFieldDescriptions("fields_header.json", HeaderFields);
        SaveFieldDescriptions("fields_header2.json", Header2Fields);
        SaveFieldDescriptions("fields_detail.json", DetailFields);
        SaveFieldDescriptions("fields_TelratroXLSX.json", TelratroXLSXFields);
        SavePrestationDescriptions("prestations_TelratroXLSX.json", TelratroXLSXPrestations);
        SaveFieldDescriptions("fields_RenveroXLSX.json", RenveroXLSXFields);
        SaveFieldDescriptions("fields_RenveroCSV.json", RenveroCSVFields);
        SavePrestationDescriptions("prestations_RenveroXLSX.json", RenveroXLSXPrestations);
        SavePrestationDescriptions("prestations_RenveroCSV.json", RenveroCSVPrestations);
        MessageBox.Show("Descriptions des champs sauvegardées.");
    }

    private void SaveFieldDescriptions(string fileName, ObservableCollection<FieldDescription> fields)
    {
        // The whole collection is written as indented JSON, overwriting the file, so the saved
        // order is the grid's order after moves.
        var json = JsonConvert.SerializeObject(fields, Formatting.Indented);
        File.WriteAllText(Paths.ResolveConfigFile(fileName), json);
    }

    private void SavePrestationDescriptions(string fileName, ObservableCollection<PrestationDescription> fields)
    {
        var json = JsonConvert.SerializeObject(fields, Formatting.Indented);
        File.WriteAllText(Paths.ResolveConfigFile(fileName), json);
    }

    /// <summary>
    /// File names must match those used when saving, or saved lists will not be read back.
    /// </summary>
    private void LoadFieldDescriptions()
    {
        LoadFieldDescriptions("fields_batch.json", BatchFields);
        LoadFieldDescriptions("fields_header.json", HeaderFields);
        LoadFieldDescriptions("fields_header2.json", Header2Fields);
        LoadFieldDescriptions("fields_detail.json", DetailFields);
        LoadFieldDescriptions("fields_TelratroXLSX.json", TelratroXLSXFields);
        LoadPrestationDescriptions("prestations_TelratroXLSX.json", TelratroXLSXPrestations);
        LoadFieldDescriptions("fields_RenveroXLSX.json", RenveroXLSXFields);
        LoadFieldDescriptions("fields_RenveroCSV.json", RenveroCSVFields);
        LoadPrestationDescriptions("prestations_RenveroXLSX.json", RenveroXLSXPrestations);
        LoadPrestationDescriptions("prestations_RenveroCSV.json", RenveroCSVPrestations);
    }

    private void LoadFieldDescriptions(string fileName, ObservableCollection<FieldDescription> fields)
    {
        var path = Paths.ResolveConfigFile(fileName);
        // A missing file leaves the collection empty without any error.
        if (File.Exists(path))
        {
            var json = File.ReadAllText(path);
            // This runs from the constructor, so malformed JSON throws out of window creation.
            var loaded = JsonConvert.DeserializeObject<ObservableCollection<FieldDescription>>(json);
            // Items are added into the existing collection rather than replacing it, keeping the
            // grid bound to the same instance.
            foreach (var item in loaded)
            {
                fields.Add(item);
            }
        }
    }
    
    private void LoadPrestationDescriptions(string fileName, ObservableCollection<PrestationDescription> prestations)
    {
        var path = Paths.ResolveConfigFile(fileName);
        if (File.Exists(path))
        {
            var json = File.ReadAllText(path);
            var loaded = JsonConvert.DeserializeObject<ObservableCollection<PrestationDescription>>(json);
            foreach (var item in loaded)
            {
                prestations.Add(item);
            }
        }
    }

    private void LoadSettings()
    {
        // When the store returns null, the defaults stay in place and the process-wide statics are
        // left untouched.
        var loaded = SettingsStore.Load();
        if (loaded is not null)
        {
            settings = loaded;
            // Copies settings into the statics read elsewhere in the process; SaveSettings repeats
            // this so edits take effect there without a restart.
            MillerFileProcessor.MillerExe = settings.MillerExe;
            Flow.DatabaseManager = settings.DatabaseManager;
            Flow.EmailManager = settings.EmailManager;
            // Logged only when a DatabaseManager came with the settings.
            Flow.DatabaseManager?.LogProcessedFile("Settings", "Load", new LogEntry("OK", LogEntry.LogLevel.Info));
        }
    }

    private void SaveSettings()
    {
        // Settings are persisted first, then pushed into the statics, so the statics and the
        // stored file match after each save.
        SettingsStore.Save(settings);
        MillerFileProcessor.MillerExe = settings.MillerExe;
        Flow.DatabaseManager = settings.DatabaseManager;
        Flow.EmailManager = settings.EmailManager;
        Flow.DatabaseManager?.LogProcessedFile("Settings", "Save", new LogEntry("OK", LogEntry.LogLevel.Info));
        // The time uses the HH:mm:ss format and tells the user when the last auto-save ran.
        AutoSaveStatusText.Text = $"Enregistré à {DateTime.Now:HH:mm:ss}";
        // Demande au service de recharger les réglages.
        _ = PostServiceCommandAsync("/api/settings/reload");
    }
}
