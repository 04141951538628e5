/*
 * Drives the main window by listing FTDI device indices, connecting the BiSS-C service to the
 * chosen index through ConnectCommand, and then polling the encoder until DisconnectCommand runs.
 * IsConnected is the shared switch: the two commands test it in opposite ways, and its setter
 * prompts WPF to re-query them. A successful connect creates a token source and starts a loop that
 * reads the encoder, copies the raw value into the bound EncoderData, updates StatusText and waits
 * Period milliseconds.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;

namespace Dravonix
{
    public class MainViewModel : INotifyPropertyChanged
    {
        private readonly IBissCService BissService;
        private CancellationTokenSource CancellationTokenSource;

        // Commands
        private ICommand _ConnectCommand;
        private ICommand _DisconnectCommand;

        // Properties
        private int[] _Indeces = { };
        /// <summary>
        /// Set only in the constructor and with no change notification, so devices attached later
        /// are not listed.
        /// </summary>
        public int[] Indeces => _Indeces;

        private int _Period = 100;
        public int Period
        {
            get => _Period;
            set
            {
                if (_Period != value)
                {
                    _Period = value;
                    RaisePropertyChanged();
                }
            }
        }

        private int _SelectedIndex = 0;
        public int SelectedIndex
        {
            get => _SelectedIndex;
            set
            {
                if (_SelectedIndex != value)
                {
                    _SelectedIndex = value;
                    RaisePropertyChanged();
                }
            }
        }

        private bool _IsConnected = false;
        public bool IsConnected
        {
            get => _IsConnected;
            set
            {
                if (_IsConnected != value)
                {
                    _IsConnected = value;
                    RaisePropertyChanged();
                    // Makes WPF re-evaluate CanExecute of commands bound through the command
                    // manager, so Connect and Disconnect swap their enabled state when the
                    // connection changes.
                    CommandManager.InvalidateRequerySuggested();
                }
            }
        }

        private string _StatusText = String.Empty;
        public string StatusText
        {
            get => _StatusText;
            set
            {
                if (_StatusText != value)
                {
                    _StatusText = value;
                    RaisePropertyChanged();
                }
            }
        }

        private EncoderData _EncoderData;
        public EncoderData EncoderData
        {
            get => _EncoderData;
            set
            {
                _EncoderData = value;
                RaisePropertyChanged();
            }
        }

        public MainViewModel()
        {
            BissService = new FtdiBissCService();
            EncoderData = new EncoderData();

            StatusText = $"{DateTime.Now:HH:mm:ss} Готов к подключению";

            _ConnectCommand = new RelayCommand(
                ConnectAsyncExecute,
                (a) => !IsConnected);

            _DisconnectCommand = new RelayCommand(
                DisconnectExecute,
                (a) => IsConnected);

            try
            {
                // Yields indices 0 to count-1, for example 3 devices give {0, 1, 2}; if the driver
                // call throws, the list stays empty.
                _Indeces = Enumerable.Range(0, FTD2XX_NET.Ftdi.GetNumberOfDevices()).ToArray();
            }
            catch (Exception ex)
            {

            }
        }

        public ICommand ConnectCommand => _ConnectCommand;
        public ICommand DisconnectCommand => _DisconnectCommand;

        /// <summary>
        /// IsConnected is set only when ConnectAsync returns true, so a failed attempt leaves
        /// Connect enabled for another try and starts no loop.
        /// </summary>
        private async void ConnectAsyncExecute(object obj)
        {
            StatusText = $"{DateTime.Now:HH:mm:ss} Подключение к FTDI...";

            bool success = await BissService.ConnectAsync(SelectedIndex);

            if (success)
            {
                IsConnected = true;
                StatusText = $"{DateTime.Now:HH:mm:ss} Подключено. Чтение данных...";

                // Запускаем цикл чтения
                CancellationTokenSource = new System.Threading.CancellationTokenSource();
                // The loop is not awaited; it runs on its own and stops when this source, new for
                // each connection, is cancelled.
                StartReadingLoop(CancellationTokenSource.Token);
            }
            else
            {
                StatusText = $"{DateTime.Now:HH:mm:ss} Ошибка подключения. Проверьте кабель и драйверы.";
            }
        }

        private void DisconnectExecute(object obj)
        {
            // Cancellation comes before the device is closed, so the next Task.Delay ends the
            // loop. A read that is already in flight fails on the closed device, and the loop
            // drops its result.
            CancellationTokenSource?.Cancel();
            BissService.Disconnect();
            IsConnected = false;
            StatusText = $"{DateTime.Now:HH:mm:ss} Отключено";
        }

        /// <summary>
        /// Every exception is caught inside, since an async void method would otherwise raise it on
        /// the dispatcher; an error other than cancellation ends polling while the device stays
        /// connected and IsConnected stays true.
        /// </summary>
        private async void StartReadingLoop(CancellationToken token)
        {
            try
            {
                while (!token.IsCancellationRequested)
                {
                    // Инициируем чтение данных с энкодера
                    var data = await BissService.ReadEncoderAsync();
                    // After Disconnect the service returns null; because the token is cancelled
                    // before the device closes, this check exits before data is dereferenced.
                    if (token.IsCancellationRequested) break;

                    // Обновляем UI в основном потоке
                    System.Windows.Application.Current.Dispatcher.Invoke(() =>
                    {
                        // On a failed read RawData is the service's default, so the display shows
                        // that value rather than the last good reading.
                        EncoderData.RawData = data.RawData;

                        // Показываем статус чтения
                        if (data.HasError)
                        {
                            StatusText = $"{DateTime.Now:HH:mm:ss} Внимание: Ошибка данных энкодера";
                        }
                        else
                        {
                            StatusText = $"{DateTime.Now:HH:mm:ss} Данные обновлены";
                        }
                    });

                    // Period is re-read each pass, so a change applies from the next wait;
                    // cancellation throws TaskCanceledException, caught below as a normal exit,
                    // and a negative Period other than -1 throws into the generic catch.
                    await Task.Delay(Period, token);
                }
            }
            catch (TaskCanceledException)
            {
                // Нормальное завершение
            }
            catch (Exception ex)
            {
                System.Windows.Application.Current.Dispatcher.Invoke(() =>
                {
                    StatusText = $"{DateTime.Now:HH:mm:ss} Ошибка чтения: {ex.Message}";
                });
            }
        }

        #region INotifyPropertyChanged

        public event PropertyChangedEventHandler PropertyChanged;

        protected void RaisePropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        #endregion
    }
}
