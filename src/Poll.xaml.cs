using System.Windows;
using System.Windows.Input;
using Collapse.Properties;
using FireSharp;
using GalaSoft.MvvmLight.Command;

namespace Collapse
{
    class Popularity
    {
        public int LikeCount { get; set; }

        public int DislikeCount { get; set; }
    }

    public partial class Poll
    {
        public Poll()
        {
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

            var taskPopularity = firebase.GetTaskAsync("Popularity");
            taskPopularity.GetAwaiter().OnCompleted(() =>
            {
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
                    Settings.Default.Rated = true;
                    Application.Current.Shutdown();
                });
            });

            App.GameWindow.StopBackgroundMusic();
            App.GameWindow.Hide();
        }
    }
}
