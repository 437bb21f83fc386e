/*
 * Runs a WPF parking page that reads parking configuration and database rows into observable
 * collections bound to its grids, and writes operator edits back to them. Tickets are header rows
 * in Estimation_header marked "PARKING", with a detail line in Estimation_details. Quick issue
 * inserts both inside one transaction, checkout writes the exit time and fee and then opens the
 * sales screen, and cancel only changes the status column. RefreshAll must run LoadConfig, then
 * LoadData, then LoadReportData, because the report resolves slot names from the Slots collection
 * that LoadData fills. The _isLoadingConfig flag is on while code itself sets combo boxes, so the
 * text and selection handlers skip their reactions, including saving the billing mode.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Dapper;
using ParkingPlugin.Data;
using ParkingPlugin.Helper;
using ParkingPlugin.Services;

namespace ParkingPlugin.View
{
    public partial class ParkingDashboard : Page
    {
        /// <summary>
        /// These collections are bound once in the constructor and are only refilled with Clear and
        /// Add, so the grids stay attached to the same instances for the life of the page.
        /// </summary>
        public ObservableCollection<ActiveTicketRow> ActiveTickets { get; } = new ObservableCollection<ActiveTicketRow>();
        public ObservableCollection<SlotRow> Slots { get; } = new ObservableCollection<SlotRow>();
        public ObservableCollection<VehicleProductRow> VehicleProducts { get; } = new ObservableCollection<VehicleProductRow>();
        public ObservableCollection<UserRoleRow> UserRoles { get; } = new ObservableCollection<UserRoleRow>();
        public ObservableCollection<ParkingReportRow> ReportTickets { get; } = new ObservableCollection<ParkingReportRow>();
        public ObservableCollection<VipPassRow> VipAndPasses { get; } = new ObservableCollection<VipPassRow>();
        /// <summary>
        /// True while code sets the quick-entry controls itself. TxtQuickPlate_TextChanged,
        /// CmbQuickMode_SelectionChanged and CmbQuickVehicleType_SelectionChanged return at once
        /// while it is set, so a programmatic selection neither saves LastQuickBillingMode nor
        /// starts another auto-detect.
        /// </summary>
        private bool _isLoadingConfig;
        /// <summary>
        /// Holds the most recently constructed page. It is set in the constructor and is not
        /// cleared anywhere in this class.
        /// </summary>
        public static ParkingDashboard? CurrentInstance { get; private set; }

        public ParkingDashboard()
        {
            InitializeComponent();
            CurrentInstance = this;
            GridActiveTickets.ItemsSource = ActiveTickets;
            GridSlots.ItemsSource = Slots;
            GridVehicleProducts.ItemsSource = VehicleProducts;
            GridUserRoles.ItemsSource = UserRoles;
            GridReportTickets.ItemsSource = ReportTickets;
            GridVipAndPasses.ItemsSource = VipAndPasses;
            DpReportFrom.SelectedDate = DateTime.Today;
            DpReportTo.SelectedDate = DateTime.Today;
            DpNewPassFrom.SelectedDate = DateTime.Today;
            DpNewPassTo.SelectedDate = DateTime.Today.AddMonths(1);

            // These are fixed choice lists for the editable grid columns. Other methods match some
            // of these strings literally: the quick slot list keeps only "Available" slots, and
            // quick issue refuses an "Occupied" slot.
            ColNodeType.ItemsSource = new[] { "ZONE", "FLOOR", "SLOT" };
            ColSlotStatus.ItemsSource = new[] { "Available", "Occupied", "Reserved", "Maintenance" };
            ColPosRole.ItemsSource = new[] { "Admin", "Gate Operator", "Cashier" };
            ColVipVehicleType.ItemsSource = new[] { "2-Wheeler", "Car", "SUV/Van", "Heavy/Truck" };

            // Loaded can fire more than once if the page is removed from the visual tree and shown
            // again, and each time it reloads everything.
            Loaded += (s, e) => RefreshAll();
        }

        /// <summary>
        /// Queues RefreshAll on the page's dispatcher instead of calling it directly, so callers
        /// outside the UI flow can use it. Checkout passes it as the callback to the sales screen.
        /// </summary>
        public void RefreshFromHost()
        {
            Dispatcher.BeginInvoke(new Action(RefreshAll));
        }



        private void BtnRefresh_Click(object sender, RoutedEventArgs e) => RefreshAll();

        /// <summary>
        /// Uses the tray manager's pairing window when a tray manager exists. Otherwise it opens a
        /// standalone pairing dialog as a modal window.
        /// </summary>
        private void BtnConnectQr_Click(object sender, RoutedEventArgs e)
        {
            if (TrayIconManager.Instance != null)
                TrayIconManager.Instance.ShowPairingWindow();
            else
                new ParkingPairingDialog().ShowDialog();
        }

        private void BtnUserManual_Click(object sender, RoutedEventArgs e)
        {
            TrayIconManager.OpenUserManual();
        }

        /// <summary>
        /// The config from LoadConfig feeds both loaders. Any exception stops the chain, leaves the
        /// collections partly filled and shows the error in the status bar. On success the summary
        /// replaces any warning LoadData wrote, such as a failed user load.
        /// </summary>
        private void RefreshAll()
        {
            try
            {
                var cfg = LoadConfig();
                LoadData(cfg);
                LoadReportData(cfg);
                TxtStatus.Text = $"Loaded {ActiveTickets.Count} active ticket(s), {Slots.Count} slot(s), {VehicleProducts.Count} vehicle product(s).";
            }
            catch (Exception ex)
            {
                TxtStatus.Text = $"Error loading parking dashboard: {ex.Message}";
            }
        }

        /// <summary>
        /// Copies the saved configuration into the settings controls and the quick-entry panel,
        /// then returns it to the caller. The flag stays set for the whole method, and the finally
        /// block clears it even when loading throws, so the handlers do not stay muted after an
        /// error.
        /// </summary>
        private ParkingPluginConfig LoadConfig()
        {
            _isLoadingConfig = true;
            try
            {
                var cfg = ParkingConfigService.Load(DBHelper.Instance.DBCompanyNamePath);
                TxtOverstayHours.Text = cfg.OverstayAlertHours.ToString();
                
                PopulateVipAndPassGrid(cfg);
                
                // Each entry is written as "plate:reason" and the entries are joined with ", ".
                // BtnSaveConfig_Click parses exactly this layout back, splitting on commas and on
                // the first colon.
                TxtBlacklistedPlates.Text = string.Join(", ", (cfg.BlacklistedPlates ?? new List<BlacklistEntry>()).Select(b => $"{b.PlateNumber}:{b.Reason}"));
                TxtAnprKey.Text = cfg.GateWebhooks?.InboundAnprApiKey ?? string.Empty;
                TxtEntryGateUrl.Text = cfg.GateWebhooks?.EntryGateWebhookUrl ?? string.Empty;
                TxtExitGateUrl.Text = cfg.GateWebhooks?.ExitGateWebhookUrl ?? string.Empty;

                // The last mode used in quick entry wins when it is non-blank, then
                // DefaultBillingMode, then "Hourly". For example, LastQuickBillingMode "" and
                // DefaultBillingMode null give "Hourly". If no combo item matches
                // case-insensitively, the current selection is left as it was.
                string activeMode = string.IsNullOrWhiteSpace(cfg.LastQuickBillingMode) ? (cfg.DefaultBillingMode ?? "Hourly") : cfg.LastQuickBillingMode!;
                foreach (ComboBoxItem item in CmbQuickMode.Items)
                {
                    if (string.Equals(item.Content?.ToString(), activeMode, StringComparison.OrdinalIgnoreCase))
                    {
                        CmbQuickMode.SelectedItem = item;
                        break;
                    }
                }
                // The config just loaded is passed along, so the panel does not reload it. The
                // panel is shown only when the selected mode is PayAtEntry.
                UpdateQuickPrepaidPanel(cfg);

                return cfg;
            }
            finally
            {
                _isLoadingConfig = false;
            }
        }

        /// <summary>
        /// Rebuilds the slot, vehicle product, active ticket and operator lists from the database
        /// on a new connection. The report and VIP lists are not touched here. The connection is
        /// opened only if the factory returned it closed.
        /// </summary>
        private void LoadData(ParkingPluginConfig cfg)
        {
            ActiveTickets.Clear();
            Slots.Clear();
            VehicleProducts.Clear();
            UserRoles.Clear();

            using var conn = DBHelper.Instance.GetNewConnection();
            if (conn.State != ConnectionState.Open) conn.Open();

            // 1. Load Slots (Locations)
            var locRows = conn.Query<dynamic>(@"
                SELECT Id, name, splFld1, splFld2, splFld3 FROM Locations
                WHERE is_deleted = 0 ORDER BY name;").AsList();

            // Maps location Id to name so ticket rows can show slot names. A ticket whose Loc_Id
            // is 0 or not in this map shows "-". ToDictionary throws on a repeated Id, which would
            // abort the whole refresh.
            var locMap = locRows.ToDictionary(s => (long)s.Id, s => (string)s.name);

            foreach (var l in locRows)
            {
                // splFld2 holds the slot rule text. ParseRule splits it into vehicle type and
                // capacity, and BtnSaveSlots_Click rebuilds it with FormatRule. A null rule is
                // parsed as an empty string. A null node type defaults to "SLOT" and a null status
                // to "Available".
                string rule = (string?)l.splFld2 ?? string.Empty;
                SlotRow.ParseRule(rule, out string vType, out int cap);

                Slots.Add(new SlotRow
                {
                    Id = (long)l.Id,
                    Name = (string)l.name,
                    NodeType = (string?)l.splFld1 ?? "SLOT",
                    Rule = rule,
                    VehicleType = vType,
                    Capacity = cap,
                    Status = (string?)l.splFld3 ?? "Available"
                });
            }

            // The quick-entry slot list holds only slots whose status is exactly "Available"
            // (case-sensitive). Occupied, Reserved and Maintenance slots cannot be picked there.
            // The first slot is preselected only when nothing is selected.
            CmbQuickSlot.ItemsSource = Slots.Where(s => s.Status == "Available").ToList();
            if (CmbQuickSlot.Items.Count > 0 && CmbQuickSlot.SelectedIndex < 0)
                CmbQuickSlot.SelectedIndex = 0;

            // 2. Load Vehicle Products (Items)
            var items = conn.Query<dynamic>(@"
                SELECT i.Id, i.name, i.code, i.packing, g.group_name
                FROM Items i
                INNER JOIN Item_groups g ON i.group_Id = g.Id
                WHERE i.is_deleted = 0 AND g.is_deleted = 0
                  AND LOWER(TRIM(COALESCE(g.packing_label, ''))) = 'vehicle'
                ORDER BY i.name;").AsList();

            // Only items in a group whose packing label, trimmed and lower-cased, equals "vehicle"
            // are listed. Deleted items and deleted groups are skipped. Null code, packing and
            // group name become empty strings.
            foreach (var it in items)
            {
                VehicleProducts.Add(new VehicleProductRow
                {
                    Id = (long)it.Id,
                    Name = (string)it.name,
                    Code = (string?)it.code ?? string.Empty,
                    Packing = (string?)it.packing ?? string.Empty,
                    GroupName = (string?)it.group_name ?? string.Empty
                });
            }

            // 3. Load Tickets (Estimation_header model)
            var rows = conn.Query<dynamic>(@"
                SELECT bill_no, bill_dt, Loc_Id, fld1, fld2, fld3, fld6, fld9, fld10, splFld2, splFld3, net_amount
                FROM Estimation_header
                WHERE splFld1 = @Marker
                  AND (sales_bill_no IS NULL OR sales_bill_no = '' OR sales_bill_no = '0')
                  AND COALESCE(splFld2, 'Active') IN ('Active', 'ExitPending')
                ORDER BY bill_dt DESC;", new { Marker = "PARKING" }).AsList();

            // The ticket query above keeps PARKING headers that have no sales bill yet (null,
            // empty or "0") and whose status is Active or ExitPending; a null status counts as
            // Active. A single now is captured so every row's duration and fee use the same
            // reference time.
            DateTime now = DateTime.Now;
            foreach (var r in rows)
            {
                // A null Loc_Id means the ticket has no slot and is stored as 0.
                long locId = r.Loc_Id != null ? Convert.ToInt64(r.Loc_Id) : 0L;
                DateTime billDt = ParseSqlDateTime(r.bill_dt, now);
                string entryStr = (string?)r.fld6 ?? string.Empty;
                // The entry time comes from the fld6 timestamp text. If that text does not parse,
                // it falls back to the bill date, which itself falls back to now when unreadable.
                DateTime entry = ParkingFieldMap.TryParseTimestamp(entryStr, out var parsedEntry) ? parsedEntry : billDt;
                
                // An entry time in the future is clamped to zero duration. Worked example: entry
                // 09:15, now 13:20 and OverstayAlertHours 4 give 4h05m; TotalHours is about 4.08,
                // which is at least 4, so the row is flagged. DurationText becomes "4h 5m", with
                // hours truncated and minutes taken from the remainder.
                TimeSpan duration = now > entry ? now - entry : TimeSpan.Zero;
                bool isOverstay = duration.TotalHours >= cfg.OverstayAlertHours;

                string vType = (string?)r.fld3 ?? "Car";
                string billingMode = (string?)r.fld9 ?? "Hourly";
                string snapshotJson = (string?)r.splFld3 ?? string.Empty;
                decimal calculatedFee = 0;
                try
                {
                    // The tariff serialized into splFld3 when the ticket was issued is used when
                    // present. Only tickets without a snapshot are priced with the current config
                    // tariff for their vehicle type.
                    var tariffSnap = !string.IsNullOrWhiteSpace(snapshotJson) ? ParkingTariffEngine.DeserializeTariffSnapshot(snapshotJson) : cfg.GetTariffForVehicle(vType);
                    if (tariffSnap != null)
                    {
                        // The VIP and active-pass flags are evaluated for the ticket's plate
                        // (fld2) at the same captured now. NetAmount becomes the estimated fee
                        // shown in the grid.
                        var fee = ParkingTariffEngine.CalculateFee(
                            tariffSnap,
                            entry,
                            now,
                            billingMode,
                            cfg.IsVipPlate((string?)r.fld2),
                            cfg.HasActivePass((string?)r.fld2, now),
                            false,
                            0m,
                            null,
                            2
                        );
                        calculatedFee = fee.NetAmount;
                    }
                }
                catch { }

                ActiveTickets.Add(new ActiveTicketRow
                {
                    BillNo = (string)r.bill_no,
                    BillDate = billDt,
                    LocationId = locId,
                    SlotName = locMap.ContainsKey(locId) ? locMap[locId] : "-",
                    TicketNo = (string?)r.fld1 ?? (string)r.bill_no,
                    VehicleNo = (string?)r.fld2 ?? string.Empty,
                    VehicleType = vType,
                    EntryTime = entryStr,
                    EntryTimeFormatted = entry.ToString("dd-MMM HH:mm"),
                    DurationText = $"{(int)duration.TotalHours}h {duration.Minutes}m",
                    EstimatedFee = calculatedFee,
                    TariffSnapshot = snapshotJson,
                    OverstayBadge = isOverstay ? "⚠️ OVERSTAY" : "OK",
                    BillingMode = billingMode,
                    Status = (string?)r.splFld2 ?? "Active"
                });
            }

            // 4. Load Operators and their roles
            try
            {
                // This block has its own catch, so a failing Users query only writes a warning and
                // keeps the tickets and slots loaded above. Usernames are trimmed, and null or
                // blank names are skipped.
                var usernames = conn.Query<string>("SELECT Username FROM Users WHERE COALESCE(is_deleted, 0) = 0 ORDER BY Username;").ToList();
                foreach (var u in usernames)
                {
                    var name = (u ?? string.Empty).Trim();
                    if (string.IsNullOrEmpty(name)) continue;

                    // Roles are looked up in the config dictionary by the trimmed username. Users
                    // with no entry, or any user when the dictionary is null, get "Gate Operator".
                    string role = cfg.UserRoles != null && cfg.UserRoles.TryGetValue(name, out var r) ? r : "Gate Operator";
                    UserRoles.Add(new UserRoleRow { Username = name, Role = role });
                }
            }
            catch (Exception ex)
            {
                TxtStatus.Text = $"Warning: Unable to load operator users ({ex.Message}).";
            }
        }

        /// <summary>
        /// A DateTime from the driver is returned as is. Any other non-null value is converted to
        /// text and parsed with the current culture. Null or unparsable values return the fallback.
        /// </summary>
        private static DateTime ParseSqlDateTime(object? rawValue, DateTime fallback)
        {
            if (rawValue is DateTime dt) return dt;
            if (rawValue != null && DateTime.TryParse(Convert.ToString(rawValue), out var parsed)) return parsed;
            return fallback;
        }

        /// <summary>
        /// Runs only after the page is loaded and outside programmatic updates, and only once the
        /// normalized plate has at least four characters. It then auto-selects the billing mode for
        /// known plates. A plate that is neither a pass holder nor VIP changes nothing.
        /// </summary>
        private void TxtQuickPlate_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (_isLoadingConfig || !this.IsLoaded || CmbQuickMode == null) return;

            string plate = ParkingFieldMap.NormalizePlate(TxtQuickPlate.Text);
            if (plate.Length < 4) return;

            try
            {
                var cfg = ParkingConfigService.Load(DBHelper.Instance.DBCompanyNamePath);
                bool hasActivePass = cfg.HasActivePass(plate, DateTime.Now);
                // An active monthly pass takes precedence. The VIP check runs only when there is
                // no pass, so a plate that has both is treated as MonthlyPass.
                bool isVip = !hasActivePass && cfg.IsVipPlate(plate);

                if (hasActivePass || isVip)
                {
                    string targetMode = hasActivePass ? "MonthlyPass" : "VIP";
                    // Finds the first active pass for this plate whose date range, compared by
                    // date only, contains today. It is used only to preselect the vehicle type
                    // stored on the pass.
                    var matchedPass = hasActivePass 
                        ? (cfg.MonthlyPasses ?? new List<MonthlyPassEntry>()).FirstOrDefault(p => p.IsActive && DateTime.Now.Date >= p.ValidFrom.Date && DateTime.Now.Date <= p.ValidTo.Date && ParkingFieldMap.NormalizePlate(p.PlateNumber) == plate) 
                        : null;

                    // Setting the flag stops the mode change below from being saved as
                    // LastQuickBillingMode. It also stops the vehicle-type change from recomputing
                    // the prepaid panel a second time; the panel is refreshed once explicitly
                    // further down.
                    _isLoadingConfig = true;
                    try
                    {
                        foreach (ComboBoxItem item in CmbQuickMode.Items)
                        {
                            if (string.Equals(item.Content?.ToString(), targetMode, StringComparison.OrdinalIgnoreCase))
                            {
                                CmbQuickMode.SelectedItem = item;
                                break;
                            }
                        }

                        if (matchedPass != null && !string.IsNullOrWhiteSpace(matchedPass.VehicleType))
                        {
                            foreach (ComboBoxItem cbItem in CmbQuickVehicleType.Items)
                            {
                                if (string.Equals(cbItem.Content?.ToString(), matchedPass.VehicleType, StringComparison.OrdinalIgnoreCase))
                                {
                                    CmbQuickVehicleType.SelectedItem = cbItem;
                                    break;
                                }
                            }
                        }
                        UpdateQuickPrepaidPanel(cfg);
                        TxtStatus.Text = hasActivePass ? $"Active Monthly Pass detected for {plate} — Billing Mode auto-selected to MonthlyPass." : $"VIP Vehicle detected for {plate} — Billing Mode auto-selected to VIP.";
                    }
                    finally
                    {
                        _isLoadingConfig = false;
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Saves the chosen mode as LastQuickBillingMode only when it differs case-insensitively
        /// from the saved one, so LoadConfig restores it on the next refresh. It then recomputes
        /// the prepaid panel. If loading or saving throws, the panel is refreshed with null, which
        /// makes it load the config itself.
        /// </summary>
        private void CmbQuickMode_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_isLoadingConfig || !this.IsLoaded || PanelQuickPrepaid == null) return;
            try
            {
                var cfg = ParkingConfigService.Load(DBHelper.Instance.DBCompanyNamePath);
                var selectedItem = CmbQuickMode.SelectedItem as ComboBoxItem;
                string mode = selectedItem?.Content?.ToString() ?? "Hourly";
                if (!string.Equals(cfg.LastQuickBillingMode, mode, StringComparison.OrdinalIgnoreCase))
                {
                    cfg.LastQuickBillingMode = mode;
                    ParkingConfigService.Save(DBHelper.Instance.DBCompanyNamePath, cfg);
                }
                UpdateQuickPrepaidPanel(cfg);
            }
            catch
            {
                UpdateQuickPrepaidPanel(null);
            }
        }

        /// <summary>
        /// Switching vehicle type changes the suggested prepaid amount, which only matters in
        /// PayAtEntry mode.
        /// </summary>
        private void CmbQuickVehicleType_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_isLoadingConfig || !this.IsLoaded || PanelQuickPrepaid == null) return;
            UpdateQuickPrepaidPanel(null);
        }

        /// <summary>
        /// Shows the prepaid box only in PayAtEntry mode and fills it with the entry charge for the
        /// chosen vehicle type. Each call overwrites whatever the operator typed there. A null
        /// config argument makes it load the config from disk.
        /// </summary>
        private void UpdateQuickPrepaidPanel(ParkingPluginConfig? existingCfg)
        {
            // The event handlers can call this before these named elements exist, so it returns
            // quietly in that case.
            if (PanelQuickPrepaid == null || TxtQuickPrepaid == null || CmbQuickMode == null) return;

            var selectedItem = CmbQuickMode.SelectedItem as ComboBoxItem;
            string mode = selectedItem?.Content?.ToString() ?? "Hourly";

            if (!string.Equals(mode, "PayAtEntry", StringComparison.OrdinalIgnoreCase))
            {
                PanelQuickPrepaid.Visibility = Visibility.Collapsed;
                return;
            }

            PanelQuickPrepaid.Visibility = Visibility.Visible;
            var cfg = existingCfg ?? ParkingConfigService.Load(DBHelper.Instance.DBCompanyNamePath);
            var selectedVehicleType = CmbQuickVehicleType.SelectedItem as ComboBoxItem;
            string vehicleType = selectedVehicleType?.Content?.ToString() ?? "Car";
            // Tariff lookup order: config tariff for the type, then a default tariff with the same
            // type (case-insensitive), then the first default tariff.
            var rule = cfg?.GetTariffForVehicle(vehicleType) 
                       ?? ParkingPluginConfig.CreateDefaultTariffs().FirstOrDefault(t => string.Equals(t.VehicleType, vehicleType, StringComparison.OrdinalIgnoreCase)) 
                       ?? ParkingPluginConfig.CreateDefaultTariffs().First();
            // The charge is FlatEntryRate when positive, otherwise the first slab's rate,
            // otherwise 0. Example: flat rate 0 and first slab 12.50 gives "12.5", because the
            // "0.##" format drops trailing zeros.
            decimal entryFlat = rule.FlatEntryRate > 0 ? rule.FlatEntryRate : (rule.Slabs?.FirstOrDefault()?.Rate ?? 0m);
            TxtQuickPrepaid.Text = entryFlat.ToString("0.##");
        }

        /// <summary>
        /// Issues a ticket in this order: plate present, not blacklisted, no open Active ticket for
        /// the plate, slot not occupied. It then marks the slot, numbers the ticket, and inserts
        /// the header and a detail line. Each failed check shows a message and returns without
        /// writing anything.
        /// </summary>
        private void BtnQuickIssue_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var plate = ParkingFieldMap.NormalizePlate(TxtQuickPlate.Text);
                if (string.IsNullOrWhiteSpace(plate))
                {
                    MessageBox.Show("Please enter a vehicle plate number.", "Parking Entry", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                var cfg = ParkingConfigService.Load(DBHelper.Instance.DBCompanyNamePath);
                var blacklisted = cfg.FindBlacklisted(plate);
                if (blacklisted != null)
                {
                    MessageBox.Show($"Vehicle {plate} is BLACKLISTED: {blacklisted.Reason}", "Blacklisted Vehicle", MessageBoxButton.OK, MessageBoxImage.Stop);
                    return;
                }

                var selectedItem = CmbQuickVehicleType.SelectedItem as ComboBoxItem;
                string vehicleType = selectedItem?.Content?.ToString() ?? "Car";
                // When the slot combo's SelectedValue is not a long, including when nothing is
                // selected, the ticket gets Loc_Id 0, meaning no slot.
                long locId = CmbQuickSlot.SelectedValue is long l ? l : 0L;

                var selectedMode = CmbQuickMode.SelectedItem as ComboBoxItem;
                string mode = selectedMode?.Content?.ToString() ?? "Hourly";

                // The tariff is serialized into the header (splFld3) so that LoadData and checkout
                // later price the ticket with these exact rates.
                var tariffRule = cfg.GetTariffForVehicle(vehicleType) 
                                 ?? ParkingPluginConfig.CreateDefaultTariffs().First();
                var snapshot = ParkingTariffEngine.SerializeTariffSnapshot(tariffRule);

                DateTime now = DateTime.Now;

                using var conn = DBHelper.Instance.GetNewConnection();
                if (conn.State != ConnectionState.Open) conn.Open();
                // The duplicate and slot checks, the slot update, the sequence count and both
                // inserts share this transaction. Every early return happens before any write, and
                // nothing is kept unless Commit is reached.
                using var tx = conn.BeginTransaction();

                // Check duplicate vehicle number already in parking
                var dupeBill = conn.QueryFirstOrDefault<string>(@"
                    SELECT fld1 FROM Estimation_header
                    WHERE splFld1 = @Marker AND UPPER(REPLACE(REPLACE(fld2,' ',''),'-','')) = @Plate
                      AND COALESCE(splFld2,'Active') = 'Active'
                      AND (sales_bill_no IS NULL OR sales_bill_no = '' OR sales_bill_no = '0');",
                    new { Marker = "PARKING", Plate = plate }, tx);
                // The query above compares the stored plate, upper-cased and stripped of spaces
                // and hyphens, with the normalized plate. It matches only unbilled tickets in
                // Active status; an ExitPending ticket does not block a new entry.
                if (!string.IsNullOrEmpty(dupeBill))
                {
                    MessageBox.Show($"Vehicle {plate} already has an active ticket ({dupeBill}).", "Duplicate Plate", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                // Only a status equal to "Occupied", compared case-insensitively, blocks the slot.
                // Any other status, or a slot not found, lets the ticket proceed, and the slot is
                // then marked Occupied inside the transaction.
                if (locId > 0)
                {
                    string occStatus = conn.QueryFirstOrDefault<string>(
                        "SELECT splFld3 FROM Locations WHERE Id = @Id AND is_deleted = 0;",
                        new { Id = locId }, tx);
                    if (string.Equals(occStatus, "Occupied", StringComparison.OrdinalIgnoreCase))
                    {
                        MessageBox.Show("Selected slot is already occupied.", "Slot Taken", MessageBoxButton.OK, MessageBoxImage.Warning);
                        return;
                    }

                    conn.Execute("UPDATE Locations SET splFld3 = @Status WHERE Id = @Id;",
                        new { Status = "Occupied", Id = locId }, tx);
                }

                // The sequence is one more than the number of PARKING headers whose fld6 starts
                // with today's yyyyMMdd, counting all statuses, cancelled ones included. For
                // example, three earlier tickets today give seq 4.
                int seq = conn.QuerySingleOrDefault<int>(
                    "SELECT COUNT(*) + 1 FROM Estimation_header WHERE splFld1 = @Marker AND substr(fld6, 1, 8) = @Today;",
                    new { Marker = "PARKING", Today = now.ToString("yyyyMMdd") }, tx);

                // The same formatted value is stored as both the bill number and the ticket number
                // (fld1).
                string billNo = ParkingFieldMap.FormatTicketNumber(now, 1, seq);

                // Only PayAtEntry tickets carry an amount at entry; the other modes insert a
                // net_amount of 0. The typed amount is parsed with the current culture. If it is
                // unparsable or negative, it falls back to the same entry charge rule the prepaid
                // panel uses. Example: typed "abc" with FlatEntryRate 30 gives 30.
                decimal prepaidAmount = 0m;
                if (mode == "PayAtEntry")
                {
                    if (!decimal.TryParse(TxtQuickPrepaid?.Text, out decimal parsedPrepaid) || parsedPrepaid < 0)
                    {
                        prepaidAmount = tariffRule.FlatEntryRate > 0 ? tariffRule.FlatEntryRate : (tariffRule.Slabs?.FirstOrDefault()?.Rate ?? 0m);
                    }
                    else
                    {
                        prepaidAmount = parsedPrepaid;
                    }
                }

                // The column layout here is what LoadData, LoadReportData and the duplicate check
                // read back. fld1 is the ticket number, fld2 the plate, fld3 the vehicle type,
                // fld6 the entry timestamp, fld9 the mode and fld10 the payment status. splFld1
                // holds the PARKING marker, splFld2 the status and splFld3 the tariff snapshot.
                // bill_dt stores the date only.
                conn.Execute(@"
                    INSERT INTO Estimation_header (Branch_Id, Head_Id, bill_no, bill_dt, Loc_Id, fld1, fld2, fld3, fld6, fld9, fld10, splFld1, splFld2, splFld3, net_amount, gby)
                    VALUES (1, 1, @BillNo, @BillDt, @LocId, @TicketNo, @Plate, @VehicleType, @EntryTs, @Mode, @PayStatus, @Marker, 'Active', @Snapshot, @NetAmt, 1);",
                    new
                    {
                        BillNo = billNo,
                        BillDt = now.Date,
                        LocId = locId,
                        TicketNo = billNo,
                        Plate = plate,
                        VehicleType = vehicleType,
                        EntryTs = ParkingFieldMap.FormatTimestamp(now),
                        Mode = mode,
                        PayStatus = mode == "PayAtEntry" ? "Prepaid" : "Unpaid",
                        Marker = "PARKING",
                        Snapshot = snapshot,
                        NetAmt = prepaidAmount
                    }, tx);

                // Picks one vehicle-group item whose packing equals the vehicle type, or whose
                // name contains it, both compared lower-cased. LIMIT and the || concatenation are
                // SQLite syntax.
                long vehicleItemId = conn.QueryFirstOrDefault<long>(@"
                    SELECT i.Id FROM Items i
                    INNER JOIN Item_groups g ON i.group_Id = g.Id
                    WHERE i.is_deleted = 0 AND g.is_deleted = 0
                      AND LOWER(TRIM(COALESCE(g.packing_label, ''))) = 'vehicle'
                      AND (LOWER(i.packing) = LOWER(@VType) OR LOWER(i.name) LIKE '%' || LOWER(@VType) || '%')
                    LIMIT 1;",
                    new { VType = vehicleType }, tx);

                if (vehicleItemId <= 0)
                {
                    // If no item matches the type, any item in the vehicle group is used. If there
                    // is none at all, no detail line is written.
                    vehicleItemId = conn.QueryFirstOrDefault<long>(@"
                        SELECT i.Id FROM Items i
                        INNER JOIN Item_groups g ON i.group_Id = g.Id
                        WHERE i.is_deleted = 0 AND g.is_deleted = 0
                          AND LOWER(TRIM(COALESCE(g.packing_label, ''))) = 'vehicle'
                        LIMIT 1;", transaction: tx);
                }

                if (vehicleItemId > 0)
                {
                    // The detail rate is the prepaid amount when positive, otherwise the tariff's
                    // FlatEntryRate, which may be 0. The line has quantity 1, with rate, mrp and
                    // amount all equal. Loc_Id 1 is used when the ticket has no slot.
                    decimal entryRate = prepaidAmount > 0 ? prepaidAmount : tariffRule.FlatEntryRate;
                    conn.Execute(@"
                        INSERT INTO Estimation_details (Branch_Id, Head_Id, Loc_Id, bill_no, bill_dt, Item_Id, qty, rate, mrp, amount, uom, gby)
                        VALUES (1, 1, @LocId, @BillNo, @BillDt, @ItemId, 1, @Rate, @Rate, @Rate, 1, 1);",
                        new
                        {
                            LocId = locId > 0L ? locId : 1L,
                            BillNo = billNo,
                            BillDt = now.Date,
                            ItemId = vehicleItemId,
                            Rate = entryRate
                        }, tx);
                }

                // After commit the form is cleared and the page reloads. RefreshAll then writes
                // its own load summary into TxtStatus, replacing the "Issued ticket" message.
                tx.Commit();

                TxtQuickPlate.Text = string.Empty;
                TxtStatus.Text = $"Issued ticket {billNo} for {plate}.";
                RefreshAll();
            }
            catch (Exception ex)
            {
                TxtStatus.Text = $"Failed to issue ticket: {ex.Message}";
                MessageBox.Show($"Failed to issue parking ticket: {ex.Message}", "Parking Entry Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Sends an entry-gate open request using the saved webhook settings and the plate text
        /// exactly as typed, not normalized. The service's result message is shown, and any
        /// exception is caught here, so it cannot escape the async void handler.
        /// </summary>
        private async void BtnOpenEntryGate_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var cfg = ParkingConfigService.Load(DBHelper.Instance.DBCompanyNamePath);
                var res = await GateWebhookService.TriggerGateOpenAsync(cfg.GateWebhooks, "ENTRY", "", TxtQuickPlate.Text);
                TxtStatus.Text = res.Message;
            }
            catch (Exception ex)
            {
                TxtStatus.Text = $"Gate trigger error: {ex.Message}";
            }
        }

        /// <summary>
        /// Same as the entry gate, but with "EXIT" as the gate argument.
        /// </summary>
        private async void BtnOpenExitGate_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var cfg = ParkingConfigService.Load(DBHelper.Instance.DBCompanyNamePath);
                var res = await GateWebhookService.TriggerGateOpenAsync(cfg.GateWebhooks, "EXIT", "", TxtQuickPlate.Text);
                TxtStatus.Text = res.Message;
            }
            catch (Exception ex)
            {
                TxtStatus.Text = $"Gate trigger error: {ex.Message}";
            }
        }


        /// <summary>
        /// The ticket comes from the clicked button's DataContext, which is a row of the active
        /// tickets grid; any other sender does nothing.
        /// </summary>
        private void BtnCheckoutTicket_Click(object sender, RoutedEventArgs e)
        {
            if ((sender as FrameworkElement)?.DataContext is not ActiveTicketRow r) return;

            try
            {
                using var conn = DBHelper.Instance.GetNewConnection();
                if (conn.State != ConnectionState.Open) conn.Open();

                string exitTs = ParkingFieldMap.FormatTimestamp(DateTime.Now);
                // The exit time is parsed back from the formatted text, so the time used for
                // pricing matches what is stored in fld7.
                ParkingFieldMap.TryParseTimestamp(exitTs, out DateTime exitTime);

                // The amount is priced as LoadData prices it, at the recorded exit time. The
                // details update overwrites rate and amount on every detail line of this bill.
                var cfg = ParkingConfigService.Load(DBHelper.Instance.DBCompanyNamePath);
                // Exit times not after entry are replaced by the entry time, so the priced span is
                // never negative. The VIP and pass flags are evaluated at the exit time.
                DateTime entry = ParkingFieldMap.TryParseTimestamp(r.EntryTime, out var parsedEntry) ? parsedEntry : r.BillDate;
                var tariff = !string.IsNullOrWhiteSpace(r.TariffSnapshot) ? ParkingTariffEngine.DeserializeTariffSnapshot(r.TariffSnapshot) : cfg.GetTariffForVehicle(r.VehicleType);
                decimal amount = tariff == null ? 0m : ParkingTariffEngine.CalculateFee(tariff, entry, exitTime > entry ? exitTime : entry, r.BillingMode,
                    cfg.IsVipPlate(r.VehicleNo), cfg.HasActivePass(r.VehicleNo, exitTime)).NetAmount;
                // Both statements run in one call without a transaction. The status column
                // (splFld2) is not changed here, so the ticket still passes LoadData's
                // Active/ExitPending filter until another process changes it.
                conn.Execute(@"
                    UPDATE Estimation_header SET fld7 = @ExitTs, net_amount = @Amt
                    WHERE bill_no = @BillNo AND splFld1 = @Marker;
                    UPDATE Estimation_details SET rate = @Amt, amount = @Amt
                    WHERE bill_no = @BillNo;",
                    new { ExitTs = exitTs, Amt = amount, BillNo = r.BillNo, Marker = "PARKING" });

                if (r.LocationId > 0)
                {
                    // The slot is set back to Available before the sales screen opens; a ticket
                    // without a slot skips this step.
                    conn.Execute("UPDATE Locations SET splFld3 = @Status WHERE Id = @Id;",
                        new { Status = "Available", Id = r.LocationId });
                }
            }
            catch (Exception ex)
            {
                // The sales screen opens only after the exit time, amount and slot are written.
                TxtStatus.Text = $"Checkout failed: {ex.Message}";
                return;
            }

            // This call sits outside the try, so an exception from it is not caught here.
            // RefreshFromHost is passed so the sales flow can ask the page to reload.
            ParkingTicketingService.TriggerOpenSalesForEstimation(r.BillNo, r.LocationId, "Parking", r.BillDate, RefreshFromHost);
        }

        /// <summary>
        /// Cancelling only sets the header status to "Cancelled". LoadData then stops listing the
        /// ticket, while the report still shows it but leaves it out of net revenue. The slot is
        /// freed only when the ticket had one.
        /// </summary>
        private void BtnCancelTicket_Click(object sender, RoutedEventArgs e)
        {
            if ((sender as FrameworkElement)?.DataContext is not ActiveTicketRow r) return;

            var result = MessageBox.Show($"Are you sure you want to cancel and remove ticket {r.TicketNo} ({r.VehicleNo})?", 
                "Confirm Cancel Ticket", MessageBoxButton.YesNo, MessageBoxImage.Question);
            if (result != MessageBoxResult.Yes) return;

            try
            {
                using var conn = DBHelper.Instance.GetNewConnection();
                if (conn.State != ConnectionState.Open) conn.Open();

                conn.Execute(@"UPDATE Estimation_header SET splFld2 = 'Cancelled' WHERE bill_no = @BillNo AND splFld1 = @Marker;",
                    new { BillNo = r.BillNo, Marker = "PARKING" });

                if (r.LocationId > 0)
                {
                    conn.Execute("UPDATE Locations SET splFld3 = @Status WHERE Id = @Id;",
                        new { Status = "Available", Id = r.LocationId });
                }

                RefreshAll();
            }
            catch (Exception ex)
            {
                TxtStatus.Text = $"Cancel failed: {ex.Message}";
            }
        }

        /// <summary>
        /// Committing the cell edit and then the row edit pushes any unfinished grid edit into the
        /// SlotRow objects before they are saved.
        /// </summary>
        private void BtnSaveSlots_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                GridSlots?.CommitEdit(DataGridEditingUnit.Cell, true);
                GridSlots?.CommitEdit(DataGridEditingUnit.Row, true);

                using var conn = DBHelper.Instance.GetNewConnection();
                if (conn.State != ConnectionState.Open) conn.Open();

                foreach (var s in Slots)
                {
                    // Rule is rebuilt from VehicleType and Capacity, so a Rule edited directly is
                    // replaced. Each slot is updated in its own statement without a transaction,
                    // so a failure partway leaves the earlier slots saved.
                    s.Rule = SlotRow.FormatRule(s.VehicleType, s.Capacity);
                    conn.Execute("UPDATE Locations SET splFld1 = @Type, splFld2 = @Rule, splFld3 = @Status WHERE Id = @Id;",
                        new { Type = s.NodeType, Rule = s.Rule, Status = s.Status, Id = s.Id });
                }
                TxtStatus.Text = "Saved slot configuration.";
            }
            catch (Exception ex)
            {
                TxtStatus.Text = $"Failed to save slots: {ex.Message}";
            }
        }

        /// <summary>
        /// The saved role map is replaced with the grid contents. Blank usernames are skipped, a
        /// repeated username keeps the last role seen, and a null role is stored as "Gate
        /// Operator".
        /// </summary>
        private void BtnSaveRoles_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                GridUserRoles?.CommitEdit(DataGridEditingUnit.Cell, true);
                GridUserRoles?.CommitEdit(DataGridEditingUnit.Row, true);

                var cfg = ParkingConfigService.Load(DBHelper.Instance.DBCompanyNamePath);
                cfg.UserRoles.Clear();
                foreach (var r in UserRoles)
                {
                    if (string.IsNullOrWhiteSpace(r.Username)) continue;
                    cfg.UserRoles[r.Username] = r.Role ?? "Gate Operator";
                }
                ParkingConfigService.Save(DBHelper.Instance.DBCompanyNamePath, cfg);
                TxtStatus.Text = "Saved operator roles.";
            }
            catch (Exception ex)
            {
                TxtStatus.Text = $"Failed to save roles: {ex.Message}";
            }
        }

        /// <summary>
        /// Merges VIP plates and monthly passes into one row per normalized plate, matched
        /// case-insensitively, then sorts the rows by plate. Example: VIP "AB12" and a pass for
        /// "ab12" give one row with both flags set and the pass's dates, type and holder.
        /// </summary>
        private void PopulateVipAndPassGrid(ParkingPluginConfig cfg)
        {
            VipAndPasses.Clear();
            var map = new Dictionary<string, VipPassRow>(StringComparer.OrdinalIgnoreCase);

            foreach (var plate in cfg.VipPlates ?? new List<string>())
            {
                var norm = ParkingFieldMap.NormalizePlate(plate);
                if (string.IsNullOrEmpty(norm)) continue;
                if (!map.TryGetValue(norm, out var row))
                {
                    // A VIP-only plate gets placeholder pass fields: type Car, valid from today
                    // for one month, and active. The pass loop below overwrites them if the plate
                    // also has a pass.
                    row = new VipPassRow 
                    { 
                        PlateNumber = norm, 
                        VehicleType = "Car", 
                        ValidFrom = DateTime.Today, 
                        ValidTo = DateTime.Today.AddMonths(1), 
                        IsActive = true 
                    };
                    map[norm] = row;
                }
                row.IsVip = true;
            }

            foreach (var pass in cfg.MonthlyPasses ?? new List<MonthlyPassEntry>())
            {
                var norm = ParkingFieldMap.NormalizePlate(pass.PlateNumber);
                if (string.IsNullOrEmpty(norm)) continue;
                if (!map.TryGetValue(norm, out var row))
                {
                    row = new VipPassRow { PlateNumber = norm };
                    map[norm] = row;
                }
                // Pass fields replace whatever the row held, so when two passes share a plate the
                // later one wins. An unset (default) date becomes today, or today plus one month
                // for ValidTo.
                row.PassId = pass.PassId;
                row.IsMonthlyPass = true;
                row.VehicleType = string.IsNullOrWhiteSpace(pass.VehicleType) ? "Car" : pass.VehicleType;
                row.HolderName = pass.HolderName ?? string.Empty;
                row.ValidFrom = pass.ValidFrom == default ? DateTime.Today : pass.ValidFrom.Date;
                row.ValidTo = pass.ValidTo == default ? DateTime.Today.AddMonths(1) : pass.ValidTo.Date;
                row.IsActive = pass.IsActive;
            }

            foreach (var r in map.Values.OrderBy(r => r.PlateNumber))
                VipAndPasses.Add(r);
        }

        /// <summary>
        /// Shows the validity date pickers only while the monthly pass box is checked. The null
        /// guard covers calls made while the page is still being built.
        /// </summary>
        private void ChkNewIsMonthlyPass_Changed(object sender, RoutedEventArgs e)
        {
            if (PanelNewPassDates == null || ChkNewIsMonthlyPass == null) return;
            PanelNewPassDates.Visibility = ChkNewIsMonthlyPass.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Changes only the in-memory list; BtnSaveConfig_Click persists it. The plate must be
        /// non-blank and at least one of VIP or pass must be chosen.
        /// </summary>
        private void BtnAddVipPass_Click(object sender, RoutedEventArgs e)
        {
            string plate = ParkingFieldMap.NormalizePlate(TxtNewVipPlate.Text);
            if (string.IsNullOrWhiteSpace(plate))
            {
                MessageBox.Show("Please enter a vehicle plate number.", "VIP / Monthly Pass", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            bool isVip = ChkNewIsVip.IsChecked == true;
            bool isPass = ChkNewIsMonthlyPass.IsChecked == true;
            if (!isVip && !isPass)
            {
                MessageBox.Show("Please select VIP, Monthly Pass, or both.", "VIP / Monthly Pass", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            DateTime from = (DpNewPassFrom.SelectedDate ?? DateTime.Today).Date;
            DateTime to = (DpNewPassTo.SelectedDate ?? DateTime.Today.AddMonths(1)).Date;

            // Dates are validated only for passes; a VIP-only row still stores the chosen dates
            // but they are not checked.
            if (isPass && to < from)
            {
                MessageBox.Show("'Valid To' date cannot be earlier than 'Valid From' date.", "Monthly Pass Dates", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            string vehType = (CmbNewVipVehicleType.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "Car";
            string holder = TxtNewPassHolder.Text?.Trim() ?? string.Empty;

            var existing = VipAndPasses.FirstOrDefault(r => 
                string.Equals(ParkingFieldMap.NormalizePlate(r.PlateNumber), plate, StringComparison.OrdinalIgnoreCase));

            // Merging with an existing row only adds flags and never clears one. Dates change only
            // when a pass is added, the holder only when one is typed, and the row is reactivated.
            // A row that gains a pass here keeps its empty PassId, so saving assigns "PASS-" plus
            // the plate.
            if (existing != null)
            {
                existing.IsVip = existing.IsVip || isVip;
                existing.IsMonthlyPass = existing.IsMonthlyPass || isPass;
                existing.VehicleType = vehType;
                if (isPass)
                {
                    existing.ValidFrom = from;
                    existing.ValidTo = to;
                }
                if (!string.IsNullOrWhiteSpace(holder)) existing.HolderName = holder;
                existing.IsActive = true;
            }
            else
            {
                // The new pass ID is "PASS-" followed by the current time to the second. A
                // VIP-only row gets an empty ID.
                VipAndPasses.Add(new VipPassRow
                {
                    PassId = isPass ? $"PASS-{DateTime.Now:yyyyMMddHHmmss}" : string.Empty,
                    PlateNumber = plate,
                    IsVip = isVip,
                    IsMonthlyPass = isPass,
                    VehicleType = vehType,
                    ValidFrom = from,
                    ValidTo = to,
                    HolderName = holder,
                    IsActive = true
                });
            }

            TxtNewVipPlate.Text = string.Empty;
            TxtNewPassHolder.Text = string.Empty;
            TxtStatus.Text = $"Added {plate} to VIP / Monthly Pass list. Click 'Save Settings' to persist.";
        }

        /// <summary>
        /// Removes the row from the in-memory list only; the change is persisted by
        /// BtnSaveConfig_Click.
        /// </summary>
        private void BtnDeleteVipPass_Click(object sender, RoutedEventArgs e)
        {
            if ((sender as FrameworkElement)?.DataContext is not VipPassRow r) return;
            VipAndPasses.Remove(r);
            TxtStatus.Text = $"Removed {r.PlateNumber} from list. Click 'Save Settings' to persist.";
        }

        /// <summary>
        /// Reloads the config from disk and overwrites only the fields this page edits, leaving the
        /// other settings as saved. The overstay hours change only for a positive integer; anything
        /// else keeps the stored value.
        /// </summary>
        private void BtnSaveConfig_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var cfg = ParkingConfigService.Load(DBHelper.Instance.DBCompanyNamePath);
                
                if (int.TryParse(TxtOverstayHours.Text, out int overstay) && overstay > 0) 
                    cfg.OverstayAlertHours = overstay;

                // VIP plates are normalized, empty results are dropped, and duplicates are removed
                // case-insensitively.
                cfg.VipPlates = VipAndPasses
                    .Where(r => r.IsVip && !string.IsNullOrWhiteSpace(r.PlateNumber))
                    .Select(r => ParkingFieldMap.NormalizePlate(r.PlateNumber))
                    .Where(p => !string.IsNullOrEmpty(p))
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToList();

                // Every row marked as a pass becomes an entry with its plate normalized. A missing
                // ID becomes "PASS-" plus the plate, an empty type becomes Car, and missing dates
                // become today and today plus one month.
                cfg.MonthlyPasses = VipAndPasses
                    .Where(r => r.IsMonthlyPass && !string.IsNullOrWhiteSpace(r.PlateNumber))
                    .Select(r => new MonthlyPassEntry
                    {
                        PassId = string.IsNullOrWhiteSpace(r.PassId) ? $"PASS-{ParkingFieldMap.NormalizePlate(r.PlateNumber)}" : r.PassId,
                        PlateNumber = ParkingFieldMap.NormalizePlate(r.PlateNumber),
                        VehicleType = string.IsNullOrWhiteSpace(r.VehicleType) ? "Car" : r.VehicleType,
                        ValidFrom = (r.ValidFrom ?? DateTime.Today).Date,
                        ValidTo = (r.ValidTo ?? DateTime.Today.AddMonths(1)).Date,
                        HolderName = r.HolderName?.Trim() ?? string.Empty,
                        IsActive = r.IsActive
                    }).ToList();

                // The blacklist text is split on commas and each entry on its first colon only.
                // Example: "AB12:stolen car, CD34" gives plate AB12 with reason "stolen car", and
                // the normalized "CD34" with reason "Flagged". Entries whose plate normalizes to
                // empty are dropped.
                cfg.BlacklistedPlates = (TxtBlacklistedPlates.Text ?? string.Empty)
                    .Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)
                    .Select(raw =>
                    {
                        var split = raw.Split(new[] { ':' }, 2);
                        return new BlacklistEntry
                        {
                            PlateNumber = ParkingFieldMap.NormalizePlate(split[0]),
                            Reason = split.Length > 1 ? split[1].Trim() : "Flagged"
                        };
                    })
                    .Where(b => !string.IsNullOrEmpty(b.PlateNumber)).ToList();

                // Webhook values are trimmed, and a null text box value is stored as an empty
                // string.
                cfg.GateWebhooks.InboundAnprApiKey = TxtAnprKey.Text?.Trim() ?? string.Empty;
                cfg.GateWebhooks.EntryGateWebhookUrl = TxtEntryGateUrl.Text?.Trim() ?? string.Empty;
                cfg.GateWebhooks.ExitGateWebhookUrl = TxtExitGateUrl.Text?.Trim() ?? string.Empty;

                ParkingConfigService.Save(DBHelper.Instance.DBCompanyNamePath, cfg);
                TxtStatus.Text = $"Parking settings saved ({cfg.VipPlates.Count} VIP, {cfg.MonthlyPasses.Count} Monthly Pass(es)).";
                MessageBox.Show($"Parking settings saved successfully.\n\nVIP Vehicles: {cfg.VipPlates.Count}\nMonthly Passes: {cfg.MonthlyPasses.Count}", 
                    "Parking Settings Saved", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                TxtStatus.Text = $"Failed to save settings: {ex.Message}";
                MessageBox.Show($"Failed to save parking settings:\n{ex.Message}", "Save Settings Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }


        /// <summary>
        /// LoadReportData reads the filter controls itself. The dates are recomputed here only for
        /// the status message, using the same rule that lifts an earlier To date up to From.
        /// </summary>
        private void BtnFilterReport_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var cfg = ParkingConfigService.Load(DBHelper.Instance.DBCompanyNamePath);
                LoadReportData(cfg);
                DateTime from = (DpReportFrom.SelectedDate ?? DateTime.Today).Date;
                DateTime to = (DpReportTo.SelectedDate ?? DateTime.Today).Date;
                if (to < from) to = from;
                TxtStatus.Text = $"Report filtered: {ReportTickets.Count} record(s) from {from:dd-MMM-yyyy} to {to:dd-MMM-yyyy}.";
            }
            catch (Exception ex)
            {
                TxtStatus.Text = $"Failed to filter report: {ex.Message}";
                MessageBox.Show($"Failed to filter parking report: {ex.Message}", "Parking Report Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Loads every PARKING header and filters in memory by bill date (inclusive range), vehicle
        /// type, status and search text. If To is before From, only the From day is shown; for
        /// example, From the 10th and To the 8th gives the 10th alone.
        /// </summary>
        private void LoadReportData(ParkingPluginConfig cfg)
        {
            ReportTickets.Clear();

            DateTime from = (DpReportFrom.SelectedDate ?? DateTime.Today).Date;
            DateTime to = (DpReportTo.SelectedDate ?? DateTime.Today).Date;
            if (to < from) to = from;

            var vFilter = (CmbReportVehicleType.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "ALL";
            var sFilter = (CmbReportStatus.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "ALL";
            var search = (TxtReportSearch.Text ?? string.Empty).Trim();

            // Slot names come from the Slots collection, so LoadData must run first. A location
            // that is not in the list is shown as "#Id", and no location is shown as "-".
            var slotMap = Slots.ToDictionary(s => s.Id, s => s.Name);

            DateTime now = DateTime.Now;

            using var conn = DBHelper.Instance.GetNewConnection();
            if (conn.State != ConnectionState.Open) conn.Open();

            var rows = conn.Query<dynamic>(@"
                SELECT bill_no, bill_dt, Loc_Id, fld1, fld2, fld3, fld4, fld6, fld7, fld8, fld9, fld10, splFld2, net_amount, sales_bill_no
                FROM Estimation_header
                WHERE splFld1 = @Marker
                ORDER BY bill_dt DESC;", new { Marker = "PARKING" }).AsList();

            foreach (var r in rows)
            {
                // An unreadable bill date counts as today, so such rows appear in any range that
                // includes today.
                DateTime billDt = ParseSqlDateTime(r.bill_dt, DateTime.Today);
                DateTime day = billDt.Date;

                if (day < from || day > to) continue;

                string vType = (string?)r.fld3 ?? "Car";
                string sRaw = (string?)r.splFld2 ?? "Active";
                string tNo = (string?)r.fld1 ?? (string)r.bill_no ?? string.Empty;
                string vNo = (string?)r.fld2 ?? string.Empty;
                string pGate = (string?)r.fld4 ?? string.Empty;
                string entStr = (string?)r.fld6 ?? string.Empty;
                string extStr = (string?)r.fld7 ?? string.Empty;
                string vNot = (string?)r.fld8 ?? string.Empty;
                string mode = (string?)r.fld9 ?? "Hourly";
                string payS = (string?)r.fld10 ?? "Unpaid";
                long locId = r.Loc_Id != null ? (long)r.Loc_Id : 0L;

                if (!string.Equals(vFilter, "ALL", StringComparison.OrdinalIgnoreCase) &&
                    !string.Equals(vType, vFilter, StringComparison.OrdinalIgnoreCase))
                    continue;

                if (!string.Equals(sFilter, "ALL", StringComparison.OrdinalIgnoreCase) &&
                    !string.Equals(sRaw, sFilter, StringComparison.OrdinalIgnoreCase))
                    continue;

                // Ticket number and notes (fld8) are matched as raw substrings,
                // case-insensitively. The plate is matched after normalizing both the plate and
                // the search text.
                if (!string.IsNullOrWhiteSpace(search))
                {
                    var normSearch = ParkingFieldMap.NormalizePlate(search);
                    bool hit = tNo.IndexOf(search, StringComparison.OrdinalIgnoreCase) >= 0 || 
                               ParkingFieldMap.NormalizePlate(vNo).IndexOf(normSearch, StringComparison.OrdinalIgnoreCase) >= 0 ||
                               vNot.IndexOf(search, StringComparison.OrdinalIgnoreCase) >= 0;
                    if (!hit) continue;
                }

                // A missing entry time falls back to midnight of the bill day, and a missing exit
                // time to now, so open tickets show time elapsed so far. Example: 61.2 minutes
                // shows "1h 1m" and ElapsedMinutes 62, because the minutes are rounded up. The
                // formatted times show the raw text when the parsed value is the default.
                DateTime entryTime = ParkingFieldMap.TryParseTimestamp(entStr, out var pEntry) ? pEntry : day;
                DateTime extime = ParkingFieldMap.TryParseTimestamp(extStr, out var pExit) ? pExit : now;
                TimeSpan diff = extime > entryTime ? extime - entryTime : TimeSpan.Zero;

                ReportTickets.Add(new ParkingReportRow
                {
                    TicketNo = tNo,
                    BillDateText = day.ToString("yyyy-MM-dd"),
                    VehicleNo = vNo,
                    VehicleType = vType,
                    SlotName = slotMap.ContainsKey(locId) ? slotMap[locId] : (locId > 0 ? $"#{locId}" : "-"),
                    PassOrGate = pGate,
                    EntryTimeFormatted = pEntry != default(DateTime) ? pEntry.ToString("yyyy-MM-dd HH:mm") : entStr,
                    ExitTimeFormatted = pExit != default(DateTime) ? pExit.ToString("yyyy-MM-dd HH:mm") : extStr,
                    DurationText = $"{(int)diff.TotalHours}h {diff.Minutes}m",
                    ElapsedMinutes = Math.Max(0, (int)Math.Ceiling(diff.TotalMinutes)),
                    BillingMode = mode,
                    PaymentStatus = payS,
                    Status = sRaw,
                    ValidationInfo = vNot,
                    SalesBillNo = (string?)r.sales_bill_no ?? string.Empty,
                    NetAmount = r.net_amount != null ? Convert.ToDecimal(r.net_amount) : 0m
                });
            }

            // ExitPending and any other status count toward the total only. Revenue sums
            // net_amount for all rows except Cancelled, so active prepaid tickets add their entry
            // amount.
            int total = ReportTickets.Count;
            int actCount = ReportTickets.Count(r => string.Equals(r.Status, "Active", StringComparison.OrdinalIgnoreCase));
            int comCount = ReportTickets.Count(r => string.Equals(r.Status, "Completed", StringComparison.OrdinalIgnoreCase));
            int lostCount = ReportTickets.Count(r => string.Equals(r.Status, "LostTicket", StringComparison.OrdinalIgnoreCase));
            int cancCount = ReportTickets.Count(r => string.Equals(r.Status, "Cancelled", StringComparison.OrdinalIgnoreCase));
            decimal totalAmt = ReportTickets.Where(r => !string.Equals(r.Status, "Cancelled", StringComparison.OrdinalIgnoreCase)).Sum(r => r.NetAmount);

            TxtReportSummary.Text = $"Total: {total} | Active: {actCount} | Completed: {comCount} | Lost Ticket: {lostCount} | Cancelled: {cancCount} | Net Revenue (Excl. Cancelled): {totalAmt:F2}";
        }

        /// <summary>
        /// Does nothing but show a notice when the filtered report is empty. The file is written as
        /// UTF-8 with a byte order mark, and an existing file at the chosen path is overwritten.
        /// </summary>
        private void BtnExportReportCsv_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (ReportTickets.Count == 0)
                {
                    MessageBox.Show("No parking report rows to export for the selected filters.", "Export CSV", MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }

                var dlg = new Microsoft.Win32.SaveFileDialog
                {
                    Title = "Export Parking Ticket Register (CSV)",
                    Filter = "CSV File (*.csv)|*.csv",
                    FileName = $"Parking_Report_{DateTime.Now:yyyyMMdd_HHmm}.csv"
                };

                if (dlg.ShowDialog() == true)
                {
                    string csv = FormatReportCsv(ReportTickets);
                    System.IO.File.WriteAllText(dlg.FileName, csv, new System.Text.UTF8Encoding(true));
                    TxtStatus.Text = $"Exported {ReportTickets.Count} row(s) to {dlg.FileName}";
                }
            }
            catch (Exception ex)
            {
                TxtStatus.Text = $"CSV export failed: {ex.Message}";
            }
        }

        /// <summary>
        /// The header line is always written, so null or empty input yields only the header.
        /// ElapsedMinutes is written unquoted. NetAmount uses the invariant culture with two
        /// decimals, so 12.5 becomes "12.50" with a dot in every locale. Each line ends with the
        /// platform newline from AppendLine.
        /// </summary>
        public static string FormatReportCsv(IEnumerable<ParkingReportRow> rows)
        {
            var sb = new System.Text.StringBuilder();
            sb.AppendLine("TicketNo,Date,VehicleNo,VehicleType,Slot,GateOrPass,EntryTime,ExitTime,ElapsedMinutes,BillingMode,PaymentStatus,Status,ValidationOrAuditNotes,SalesBillNo,NetAmount");

            if (rows == null) return sb.ToString();

            foreach (var r in rows)
            {
                sb.Append(CsvCell(r.TicketNo)).Append(',');
                sb.Append(CsvCell(r.BillDateText)).Append(',');
                sb.Append(CsvCell(r.VehicleNo)).Append(',');
                sb.Append(CsvCell(r.VehicleType)).Append(',');
                sb.Append(CsvCell(r.SlotName)).Append(',');
                sb.Append(CsvCell(r.PassOrGate)).Append(',');
                sb.Append(CsvCell(r.EntryTimeFormatted)).Append(',');
                sb.Append(CsvCell(r.ExitTimeFormatted)).Append(',');
                sb.Append(r.ElapsedMinutes).Append(',');
                sb.Append(CsvCell(r.BillingMode)).Append(',');
                sb.Append(CsvCell(r.PaymentStatus)).Append(',');
                sb.Append(CsvCell(r.Status)).Append(',');
                sb.Append(CsvCell(r.ValidationInfo)).Append(',');
                sb.Append(CsvCell(r.SalesBillNo)).Append(',');
                sb.Append(r.NetAmount.ToString("F2", System.Globalization.CultureInfo.InvariantCulture));
                sb.AppendLine();
            }
            return sb.ToString();
        }

        /// <summary>
        /// A value containing a comma, double quote, CR or LF is wrapped in quotes, with inner
        /// quotes doubled. Example: He said "hi", ok becomes "He said ""hi"", ok". Null or empty
        /// values produce an empty cell.
        /// </summary>
        private static string CsvCell(string? val)
        {
            if (string.IsNullOrEmpty(val)) return string.Empty;
            if (val.IndexOfAny(new[] { ',', '"', '\r', '\n' }) >= 0)
                return "\"" + val.Replace("\"", "\"\"") + "\"";
            return val;
        }
    }
}
