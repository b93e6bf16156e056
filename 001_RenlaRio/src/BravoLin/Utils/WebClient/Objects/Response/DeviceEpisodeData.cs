/*
 * Holds one episode record that Newtonsoft.Json fills from JSON keys, plus a download flag and a
 * display string for the duration. Setting either of those raises PropertyChanged so that bound
 * views refresh.
 */
using Newtonsoft.Json;
using System;
using System.ComponentModel;

namespace BravoLin.Utils.WebClient.Objects.Response
{
    public class DeviceEpisodeData : INotifyPropertyChanged
    {
        private bool _isDownloading;
        private int _duration;

        [JsonProperty("episode_id")]
        public string episodeID { get; set; }

        [JsonProperty("serial")]
        public string serial { get; set; }

        [JsonProperty("episode_datetime")]
        public DateTime episodeTime { get; set; }

        [JsonProperty("updaload_datetime")]
        public DateTime uploadTime { get; set; }

        [JsonProperty("model")]
        public string model { get; set; }

        [JsonProperty("data_length")]
        public int dataLength { get; set; }
        /// <summary>
        /// Has no JsonProperty key, and it raises a change notice on every set, even when the value
        /// is unchanged.
        /// </summary>
        public bool isDownloading
        {
            get
            {
                return _isDownloading;
            }
            set
            {
                _isDownloading = value;
                OnPropertyChanged("isDownloading");
            }
        }

        [JsonProperty("duration")]
        public int duration { 
            get
            {
                return _duration;
            }
            set
            {
                _duration = value;

                // The duration is read as milliseconds, so 3723000 becomes "01:02:03". The hh
                // field is only the hours component, so whole days are not shown.
                formattedDuration = TimeSpan.FromMilliseconds(_duration).ToString("hh\\:mm\\:ss");

                OnPropertyChanged("duration");
                // formattedDuration has a private setter that raises nothing, so this call is what
                // tells bindings it changed.
                OnPropertyChanged("formattedDuration");
            }
        }

        /// <summary>
        /// Stays null until duration is first set.
        /// </summary>
        public string formattedDuration { get; private set; }

        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged(string propertyName)
        {
            // The null-conditional call skips raising the event when there are no subscribers.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
