/*
 * Editable grid row that combines VIP and monthly pass data for one plate. Every property except
 * PassId and PlateNumber raises PropertyChanged when set, so bound controls refresh after edits
 * made in code. Those two are plain auto-properties. Validity dates are nullable here, unlike
 * MonthlyPassEntry, so a row can exist before dates are chosen. New rows start as an active Car
 * with no VIP or pass flag.
 */
using System;
using System.ComponentModel;

namespace ParkingPlugin.View
{
    public class VipPassRow : INotifyPropertyChanged
    {
        public string PassId { get; set; } = string.Empty;
        public string PlateNumber { get; set; } = string.Empty;

        private string _vehicleType = "Car";
        public string VehicleType
        {
            get => _vehicleType;
            set { _vehicleType = value; OnPropertyChanged("VehicleType"); }
        }

        private bool _isVip;
        public bool IsVip
        {
            get => _isVip;
            set { _isVip = value; OnPropertyChanged("IsVip"); }
        }

        private bool _isMonthlyPass;
        public bool IsMonthlyPass
        {
            get => _isMonthlyPass;
            set { _isMonthlyPass = value; OnPropertyChanged("IsMonthlyPass"); }
        }

        private DateTime? _validFrom;
        public DateTime? ValidFrom
        {
            get => _validFrom;
            set { _validFrom = value; OnPropertyChanged("ValidFrom"); }
        }

        private DateTime? _validTo;
        public DateTime? ValidTo
        {
            get => _validTo;
            set { _validTo = value; OnPropertyChanged("ValidTo"); }
        }

        private string _holderName = string.Empty;
        public string HolderName
        {
            get => _holderName;
            set { _holderName = value; OnPropertyChanged("HolderName"); }
        }

        private bool _isActive = true;
        public bool IsActive
        {
            get => _isActive;
            set { _isActive = value; OnPropertyChanged("IsActive"); }
        }

        public event PropertyChangedEventHandler? PropertyChanged;
        /// <summary>
        /// Raises PropertyChanged with the name passed in, which each setter supplies as a literal
        /// matching its own property.
        /// </summary>
        private void OnPropertyChanged(string name)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }
}
