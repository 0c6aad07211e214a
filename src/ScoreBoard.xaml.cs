/*
 * A fading overlay that lists the best eight results and can take a new one. Show builds a cold
 * task with GetRecordAsync, attaches a continuation and then starts the task. The task loads
 * records from Firebase, or from eight settings slots when offline, sorts them into Records and
 * picks the slot a new result would replace. That slot is kept in _recordId between Show and
 * Submit_Click, which writes the entry back to the same store and broadcasts "ScoreSubmited".
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media.Animation;
using Collapse.AppCode;
using Collapse.Annotations;
using Collapse.Properties;
using FireSharp;
using GalaSoft.MvvmLight.Messaging;

namespace Collapse
{
    public sealed partial class ScoreBoard : INotifyPropertyChanged
    {
        /// <summary>
        /// -1 means there is no slot to fill: the result was too low, the board is only for
        /// viewing, or loading failed.
        /// </summary>
        private int _recordId;
        private long _score;
        private TimeSpan _time;
        private ObservableCollection<Record> _records;

        public ScoreBoard()
        {
            InitializeComponent();
        }

        public ObservableCollection<Record> Records
        {
            get { return _records; }
            set
            {
                _records = value;
                RaisePropertyChanged();
            }
        }

        public void Show(long? score = null, TimeSpan? time = null, int duration = 500)
        {
            // The name box stays read-only until the loader confirms that the result earns a slot.
            txtName.IsReadOnly = true;

            grdSubmitScore.Visibility = Visibility.Visible;
            pbarWait.Visibility = Visibility.Visible;

            var animation = new DoubleAnimation(1, TimeSpan.FromMilliseconds(duration));

            Opacity = 0;
            Visibility = Visibility.Visible;
            BeginAnimation(OpacityProperty, animation);

            var taskRecord = GetRecordAsync(score, time);

            // The continuation is attached before Start, and the awaiter resumes on the captured
            // UI context, so the controls are touched on the UI thread.
            taskRecord.GetAwaiter().OnCompleted(() =>
            {
                _recordId = taskRecord.Result;

                // Passing neither value opens the board for viewing, with the header shown and no
                // submit form.
                if (score.HasValue || time.HasValue)
                {
                    if (_recordId == -1)
                    {
                        txtName.Text = Properties.Resources.ScoreIsLow;
                        return;
                    }
                    else
                    {
                        _score = score.GetValueOrDefault();
                        _time = time.GetValueOrDefault();

                        grdHeader.Visibility = Visibility.Hidden;
                        grdSubmitScore.Visibility = Visibility.Visible;

                        txtName.IsReadOnly = false;
                        txtName.Focus();
                    }
                }
                else
                {
                    grdHeader.Visibility = Visibility.Visible;
                    grdSubmitScore.Visibility = Visibility.Hidden;
                }

                pbarWait.Visibility = Visibility.Hidden;
            });
            taskRecord.Start();
        }

        public void Hide(int duration = 500)
        {
            var animation = new DoubleAnimation(0, TimeSpan.FromMilliseconds(duration));
            animation.Completed += (s, e) => { Visibility = Visibility.Hidden; };

            BeginAnimation(OpacityProperty, animation);

            // After a view-only visit or a submission, the name box is cleared for the next use.
            if (_recordId == -1)
            {
                txtName.Text = string.Empty;
            }
        }

        private Task<int> GetRecordAsync(long? score = null, TimeSpan? time = null)
        {
            // Returns an unstarted task; the caller must call Start.
            return new Task<int>(() =>
            {
                var records = new List<Record>();
                if (FirebaseHelper.IsConnectedToInternet())
                {
                    var firebase = new FirebaseClient(FirebaseHelper.GetConfig());

                    try
                    {
                        var recordsList = firebase.Get("Records").ResultAs<List<Record>>();

                        // Null entries in the fetched list are dropped.
                        records = recordsList.Where(r => r != null).ToList();
                    }
                    catch (Exception)
                    {
                        // A failed fetch returns -1 and leaves Records as it was.
                        return -1;
                    }
                }
                else
                {
                    // Offline slots use the keys Record1Name through Record8Time, and their
                    // numbers double as Ids.
                    for (var i = 1; i <= 8; i++)
                    {
                        records.Add(new Record
                        {
                            Id = i,
                            Name = (string) Settings.Default["Record" + i + "Name"],
                            Score = (long) Settings.Default["Record" + i + "Score"],
                            Time = (long) Settings.Default["Record" + i + "Time"]
                        });
                    }
                }

                // Higher scores come first, and equal scores are ordered by shorter time; (100,
                // 4000) ranks above (100, 5000).
                records.Sort((a, b) => b.Score == a.Score ? a.Time.CompareTo(b.Time) : b.Score.CompareTo(a.Score));
                Records = new ObservableCollection<Record>(records);

                // Without both score and time there is nothing to place.
                if (!score.HasValue || !time.HasValue)
                    return -1;

                // The weakest entry that the new result beats is chosen. With records 300,
                // 200/20000 and 200/10000 and a new result of 200 in 15000 ms, the order is
                // 200/20000, 200/10000, 300, and the first entry matches because 20000 > 15000.
                var record =
                    records.OrderBy(r => r.Score)
                        .ThenByDescending(r => r.Time)
                        .FirstOrDefault(
                            r =>
                                r.Score < score.Value ||
                                (r.Score == score.Value && r.Time > time.Value.TotalMilliseconds));

                return record?.Id ?? -1;
            });
        }

        private void Submit_Click(object sender, RoutedEventArgs e)
        {
            if (_recordId != -1)
            {
                var record = new Record
                {
                    Id = _recordId,
                    Name = txtName.Text,
                    Score = _score,
                    Time = (long) _time.TotalMilliseconds
                };

                if (FirebaseHelper.IsConnectedToInternet())
                {
                    var firebase = new FirebaseClient(FirebaseHelper.GetConfig());

                    // The write is not awaited, so the board hides at once.
                    firebase.UpdateTaskAsync("Records/" + record.Id, record);
                }
                else
                {
                    var recordKey = "Record" + record.Id;

                    Settings.Default[recordKey + "Name"] = record.Name;
                    Settings.Default[recordKey + "Score"] = record.Score;
                    Settings.Default[recordKey + "Time"] = record.Time;

                    Settings.Default.Save();
                }
            }

            // This is reset before Hide so that Hide clears the name box.
            _recordId = -1;

            Hide(500);

            Messenger.Default.Send(new NotificationMessage(this, null), "ScoreSubmited");
        }

        private void ScoreBoard_OnMouseDown(object sender, MouseButtonEventArgs e)
        {
            // Clicking closes the board only in view mode, where the header is showing.
            if (grdHeader.IsVisible)
            {
                Hide(500);
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        [NotifyPropertyChangedInvocator]
        private void RaisePropertyChanged([CallerMemberName] string propertyName = null)
        {
            // The handler is copied first so that the null check and the call use the same
            // delegate.
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(propertyName));
            }
        }
    }
}
