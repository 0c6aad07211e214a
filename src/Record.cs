using GalaSoft.MvvmLight;

namespace Collapse
{
    /// <summary>
    /// A high-score entry whose Name, Score and Time raise change notifications so a bound list
    /// refreshes when they are edited. Time is in milliseconds, and Id is the slot the entry
    /// occupies.
    /// </summary>
    public class Record : ObservableObject
    {
        private string _name;
        private long _score;
        private long _time;

        public int Id { get; set; }

        public string Name
        {
            get { return _name; }
            set
            {
                _name = value; 
                RaisePropertyChanged("Name");
            }
        }

        public long Score
        {
            get { return _score; }
            set
            {
                _score = value; 
                RaisePropertyChanged("Score");
            }
        }

        public long Time
        {
            get { return _time; }
            set
            {
                _time = value;
                RaisePropertyChanged("Time");
            }
        }
    }
}
