/*
 * Handles the like/dislike poll. Either command calls Rate, which reads the shared Popularity
 * counts from Firebase, increments one of them and writes them back. Meanwhile the music stops and
 * the game window hides, and the application shuts down from the continuation once the exchange
 * ends.
 */
using System.Windows;
using System.Windows.Input;
using Collapse.Properties;
using FireSharp;
using GalaSoft.MvvmLight.Command;

namespace Collapse
{
    /// <summary>
    /// The shape of the Popularity node in the database, both read and written back whole.
    /// </summary>
    class Popularity
    {
        public int LikeCount { get; set; }

        public int DislikeCount { get; set; }
    }

    public partial class Poll
    {
        public Poll()
        {
            // The commands are assigned before InitializeComponent because these properties raise
            // no change notification, so bindings made from the markup must find them already set.
            LikeCommand = new RelayCommand(ExecuteLike);
            DislikeCommand = new RelayCommand(ExecuteDislike);

            InitializeComponent();
        }

        public ICommand LikeCommand { get; private set; }

        private static void ExecuteLike()
        {
            Rate(PopularityEnum.Like);
        }

        public ICommand DislikeCommand { get; private set; }

        private static void ExecuteDislike()
        {
            Rate(PopularityEnum.Dislike);
        }

        private static void Rate(PopularityEnum value)
        {
            var firebase = new FirebaseClient(AppCode.FirebaseHelper.GetConfig());

            // Execution does not wait here; the continuation runs when the read finishes.
            var taskPopularity = firebase.GetTaskAsync("Popularity");
            taskPopularity.GetAwaiter().OnCompleted(() =>
            {
                // When the vote can't be fetched, the hidden game still closes, unrated, so the
                // poll is asked again next time.
                if (taskPopularity.IsFaulted)
                {
                    Application.Current.Shutdown();
                    return;
                }

                // The count is incremented locally, and the whole object then replaces the stored
                // one.
                var popularity = taskPopularity.Result.ResultAs<Popularity>();
                switch (value)
                {
                    case PopularityEnum.Like:
                        popularity.LikeCount++;
                        break;
                    case PopularityEnum.Dislike:
                        popularity.DislikeCount++;
                        break;
                }

                var taskResponse = firebase.UpdateTaskAsync("Popularity", popularity);
                taskResponse.GetAwaiter().OnCompleted(() =>
                {
                    // A vote that could not be sent leaves the game unrated.
                    Settings.Default.Rated = !taskResponse.IsFaulted;
                    Application.Current.Shutdown();
                });
            });

            // These run right after the request starts, before either continuation.
            App.GameWindow.StopBackgroundMusic();
            App.GameWindow.Hide();
        }
    }
}
