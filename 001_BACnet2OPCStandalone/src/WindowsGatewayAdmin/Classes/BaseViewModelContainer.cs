/*
 * Holds the list of configuration view models and a waiting flag, and reports each change to them
 * through OnPropertyChanged.
 */
namespace WindowsGatewayAdmin
{
    using System.Collections.Generic;

    public class BaseViewModelContainer : ViewModel
    {
        public List<ConfigurationViewModel> ConfigViewModels
        {
            get
            {
                return this._configViewModels;
            }
            set
            {
                this._configViewModels = value;
                this.OnPropertyChanged("ConfigViewModels");
            }
        }

        private List<ConfigurationViewModel> _configViewModels = new List<ConfigurationViewModel>();

        #region wait
        private bool _isWaiting;

        public bool IsWaiting
        {
            get
            {
                return this._isWaiting;
            }

            set
            {
                this._isWaiting = value;
                this.OnPropertyChanged("IsWaiting");
            }
        }

        /// <summary>
        /// StartWait and StopWait only set IsWaiting; calls are not counted, so one StopWait clears
        /// the flag no matter how many StartWait calls came before.
        /// </summary>
        public void StartWait()
        {
            this.IsWaiting = true;
        }

        public void StopWait()
        {
            this.IsWaiting = false;
        }
        #endregion
    }
}
