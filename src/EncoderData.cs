/*
 * Holds one encoder reading for data binding. RawData notifies listeners through PropertyChanged,
 * but HasError is a plain auto-property that raises no notification when it changes.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Dravonix
{
    /// <summary>
    /// Данные, прочитанные с энкодера
    /// </summary>
    public class EncoderData : INotifyPropertyChanged
    {
        private ulong _RawData;
        public ulong RawData
        {
            get => _RawData;
            set
            {
                // Setting the same value again raises nothing, so bound views refresh only on a
                // real change.
                if (_RawData != value)
                {
                    _RawData = value;
                    RaisePropertyChanged();
                }
            }
        }

        public bool HasError { get; set; }

        #region INotifyPropertyChanged

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// CallerMemberName fills in the caller's name, so the RawData setter reports "RawData"
        /// without spelling it out.
        /// </summary>
        protected void RaisePropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        #endregion
    }
}
