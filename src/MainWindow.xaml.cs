/*
 * Runs a tile-matching game in a WPF window: a board of Col columns by Row rows of buttons, each
 * button's Tag read as its block type, where clicking a tile removes its connected group (Colorful
 * tiles match any type), adds to the score and may award a power button. _tiles holds the board as
 * columns of tiles; after each move collapsed tiles are dropped from their columns and empty
 * columns are removed, so tiles stay packed from index 0 and neighbour lookups work on list
 * indices. A power is armed into _power by Power_OnClick and used up by the next tile click, which
 * Collapse and GetNeighborTiles read, while Undo restores a copy of the board taken by
 * SnapshotCurrentState before each move. NewGame either restores the one save that LoadGame reads
 * and deletes, or deals a random board, and the close that goes through writes a running game back
 * with SaveGame. A timer adds up play time from the first click until EndGame stops it.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Collapse.Annotations;
using Collapse.AppCode;
using Collapse.Properties;
using GalaSoft.MvvmLight.Command;
using GalaSoft.MvvmLight.Messaging;
using Button = System.Windows.Controls.Button;
using MessageBox = System.Windows.MessageBox;
using Point = System.Windows.Point;

namespace Collapse
{
    public sealed partial class MainWindow : INotifyPropertyChanged
    {
        #region Read-only member

        /// <summary>
        /// Board size: Row tiles per column and Col columns, so a full board has 180 tiles; MaxUndo
        /// caps both the stored snapshots and the Undo buttons held at once.
        /// </summary>
        private const int Row = 10;
        private const int Col = 18;
        private const int MaxUndo = 3;

        #endregion

        #region Member

        /// <summary>
        /// Stays true until the first close has been cancelled to show the poll.
        /// </summary>
        private bool _handleClosing = true;
        /// <summary>
        /// Outer list is columns, inner list the tiles of one column from index 0 up; columns
        /// shrink and vanish as tiles collapse, so an index pair names a different tile after each
        /// move.
        /// </summary>
        private List<List<Tile>> _tiles;
        /// <summary>
        /// The types that random tiles and Magic Powder draw from; set by each NewGame call.
        /// </summary>
        private BlockType[] _blockTypes;

        /// <summary>
        /// Board copies ordered oldest first, never more than MaxUndo of them.
        /// </summary>
        private readonly List<List<List<Tile>>> _lastStates;

        private readonly DispatcherTimer _timer;

        private bool _isPlaying;
        private long _gameScore;
        private TimeSpan _gameTime;
        /// <summary>
        /// Set when the timer starts on the first click so the first tick adds only the time since
        /// then.
        /// </summary>
        private DateTime _lastTick;

        /// <summary>
        /// True while the about picture is on the board; it changes scoring and stops the board
        /// from being saved on exit.
        /// </summary>
        private bool _aboutView;

        /// <summary>
        /// The power armed by the last power button click; the next tile click reads it and resets
        /// it to None.
        /// </summary>
        private PowerType _power;

        private ExtendedMediaPlayer _musicPlayer;

        /// <summary>
        /// Origin of the current GetNeighborTiles search, used to measure the Bomb and Magic Powder
        /// reach.
        /// </summary>
        private int _x0;
        private int _y0;

        #endregion

        #region Constructor

        public MainWindow()
        {
            _gameTime = new TimeSpan();
            // Each tick adds the time that really passed since the last one, so late ticks do
            // not make GameTime fall behind the clock.
            _timer = new DispatcherTimer {Interval = TimeSpan.FromMilliseconds(10)};
            _timer.Tick += Timer_Tick;

            _power = PowerType.None;

            _lastStates = new List<List<List<Tile>>>();

            // The commands are created before InitializeComponent; their setters raise no change
            // notification.
            InitCommands();
            InitializeComponent();
            RegisterNotifications();
        }

        #endregion

        #region Notification

        private void RegisterNotifications()
        {
            // When a NotificationMessage with the "ScoreSubmited" token is sent, a new game is
            // dealt.
            Messenger.Default.Register<NotificationMessage>(this, "ScoreSubmited", m => NewGame());
        }

        private void UnRegisterNotifications()
        {
            // Drops every message registration this window holds, so no new game starts after
            // closing.
            Messenger.Default.Unregister(this);
        }

        #endregion

        #region Event handler

        private void Timer_Tick(object sender, EventArgs e)
        {
            // UtcNow keeps a clock change or daylight-saving shift from adding or removing play
            // time.
            var now = DateTime.UtcNow;
            GameTime = GameTime.Add(now - _lastTick);
            _lastTick = now;
        }

        private void MainWindow_OnLoaded(object sender, RoutedEventArgs e)
        {
            // Runs on Loaded rather than in the constructor because NewGame sizes tiles from
            // Board.ActualWidth and ActualHeight, which are zero before layout.
            NewGame();
            ExecutePlayBackgroundMusic();
        }

        private void MainWindow_OnClosing(object sender, CancelEventArgs e)
        {
            // The first close is cancelled once to show the rating poll, but only when the user
            // has not rated and is online. The second close then goes through because
            // _handleClosing is false.
            if (!Settings.Default.Rated && _handleClosing && FirebaseHelper.IsConnectedToInternet())
            {
                e.Cancel = true;
                _handleClosing = false;
                scoreBoard.Hide();
                poll.Visibility = Visibility.Visible;
            }
            else
            {
                // Persists Rated and BackgroundMusicOn along with any other setting changed during
                // the session.
                Settings.Default.Save();
                UnRegisterNotifications();
                // A game is saved on exit only when a real game has started or was restored. About
                // boards and untouched new boards are not saved.
                if (!_aboutView && IsPlaying)
                    SaveGame();
            }
        }

        private void MainWindow_OnClosed(object sender, EventArgs e)
        {
            // The player exists only after ExecutePlayBackgroundMusic has run once.
            if (_musicPlayer == null)
                return;

            _musicPlayer.Stop();
            _musicPlayer.Close();
            _musicPlayer.Dispose();
        }

        private void MainWindow_OnPreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            // A mouse press anywhere outside toggleButton and grid unchecks toggleButton.
            if (!toggleButton.IsMouseOver && !grid.IsMouseOver)
                toggleButton.IsChecked = false;
        }

        #endregion

        #region Property

        public bool IsPlaying
        {
            get { return _isPlaying; }
            set
            {
                // Equal values are ignored so bindings are not notified without a change;
                // GameScore and GameTime do the same.
                if (_isPlaying == value)
                    return;

                _isPlaying = value;
                RaisePropertyChanged();
            }
        }

        public bool IsBackgroundMusicPlaying
        {
            // Backed by the saved setting rather than a field, so its value carries over between
            // runs; unlike the other properties it notifies even when unchanged.
            get { return Settings.Default.BackgroundMusicOn; }
            set
            {
                Settings.Default.BackgroundMusicOn = value;
                RaisePropertyChanged();
            }
        }

        public long GameScore
        {
            get { return _gameScore; }
            set
            {
                if (_gameScore == value)
                    return;

                _gameScore = value;
                RaisePropertyChanged();
            }
        }

        public TimeSpan GameTime
        {
            get { return _gameTime; }
            set
            {
                if (_gameTime == value)
                    return;

                _gameTime = value;
                RaisePropertyChanged();
            }
        }

        #endregion

        #region Game

        private void RandomlyChangeGameBackground()
        {
            // An ImageBrush already on grdMain is reused; only its image changes.
            var brush = grdMain.Background as ImageBrush;
            
            if (brush == null)
            {
                brush = new ImageBrush();
                grdMain.Background = brush;
            }

            // Picks one of bg0.jpg to bg5.jpg; seeding Random from a Guid hash keeps calls in
            // quick succession from sharing a clock-based seed.
            brush.ImageSource = new BitmapImage(
                new Uri(
                    $"pack://application:,,,/Resources/bg{new Random(Guid.NewGuid().GetHashCode()).Next(6)}.jpg",
                    UriKind.Absolute));
        }
        
        /// <summary>
        /// Deals a board from types, or the five colour types when null, after stopping any running
        /// game without showing the score board; includeColorfulBlock allows random Colorful tiles
        /// on a fresh board.
        /// </summary>
        private void NewGame(BlockType[] types = null, bool includeColorfulBlock = true)
        {
            if (types == null)
                types = new[]
                {
                    BlockType.White,
                    BlockType.Green,
                    BlockType.Blue,
                    BlockType.Gold,
                    BlockType.Red
                };

            _blockTypes = types;

            // Forced end: stops the timer and clears IsPlaying but shows no score board and adds
            // no bonus.
            EndGame(true);

            scoreBoard.Hide();

            // A save is read once and deleted by LoadGame; null means deal a fresh random board.
            var gameSave = LoadGame();

            _aboutView = false;
            _power = PowerType.None;
            GameScore = gameSave != null ? gameSave.GameScore : 0;
            GameTime = gameSave != null ? gameSave.GameTime : new TimeSpan();
            // LoadGame deleted the save, so a restored game counts as started and is saved again on
            // exit even if no tile is clicked.
            IsPlaying = gameSave != null;

            Board.Children.Clear();
            pgUndo.Children.Clear();
            pgWizardWhite.Children.Clear();
            pgWizardGreen.Children.Clear();
            pgWizardBlue.Children.Clear();
            pgWizardGold.Children.Clear();
            pgWizardRed.Children.Clear();
            pgBomb.Children.Clear();
            pgMagicPowder.Children.Clear();
            powerSection.Visibility = Visibility.Collapsed;

            _tiles = new List<List<Tile>>();
            // Each tile gets an equal share of the board, e.g. an 900 by 500 board gives 50 by 50
            // tiles.
            var buttonWidth = Board.ActualWidth / Col;
            var buttonHeight = Board.ActualHeight / Row;

            var panel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Center
            };

            var random = new Random(Guid.NewGuid().GetHashCode());
            for (var i = 0; i < Col; i++)
            {
                var list = new List<Tile>();
                _tiles.Add(list);

                var panelV = new StackPanel();
                for (var j = 0; j < Row; j++)
                {
                    // A save lists tiles packed from [0,0] in each column and columns packed from
                    // 0, because SaveGame writes _tiles, which has no gaps; so the j-th present
                    // tile lands at _tiles[i][j].
                    if (gameSave == null || gameSave.Tiles[i, j].HasValue)
                    {
                        _tiles[i].Add(new Tile(new Button
                        {
                            Width = buttonWidth,
                            Height = buttonHeight,
                            IsTabStop = false,
                            Focusable = false,
                            Template = (ControlTemplate) FindResource("Tile"),
                            LayoutTransform = new RotateTransform(180)
                        }, gameSave != null ? gameSave.Tiles[i, j].Value 
                        : _blockTypes[random.Next(_blockTypes.Count())]));

                        // First click of a game starts the clock; later clicks find the timer
                        // enabled and leave it running.
                        _tiles[i][j].Element.Click += (s, e) =>
                        {
                            if (!_timer.IsEnabled)
                            {
                                _lastTick = DateTime.UtcNow;
                                _timer.Start();
                                IsPlaying = true;
                            }

                            // An armed Wizard repaints only the clicked tile to its colour,
                            // casting the power value to BlockType by number, then disarms and
                            // returns without collapsing or scoring.
                            if(_power == PowerType.WizardWhite 
                                || _power == PowerType.WizardGreen 
                                || _power == PowerType.WizardBlue 
                                || _power == PowerType.WizardGold 
                                || _power == PowerType.WizardRed)
                            {
                                var button = (Button)s;
                                if (!button.Tag.Equals((BlockType)_power))
                                    button.Tag = (BlockType)_power;
                                _power = PowerType.None;
                                return;
                            }

                            // Finds the clicked button's column and row by scanning, since indices
                            // shift after each move; any exception thrown while collapsing is
                            // swallowed.
                            try
                            {
                                for (var m = 0; m < _tiles.Count; m++)
                                    for (var n = 0; n < _tiles[m].Count; n++)
                                        if (_tiles[m][n].Element.Equals(s))
                                            Collapse(m, n);
                            }
                            catch (Exception){}
                        };

                        _tiles[i][j].Element.MouseEnter += (s, e) =>
                        {
                            try
                            {
                                // Locates the hovered tile the same way as the click handler; x
                                // and y are declared outside the loops so their final values
                                // survive the breaks.
                                int x = 0, y = 0;
                                var tag = ((Button)s).Tag;
                                var found = false;

                                for (x = 0; x < _tiles.Count; x++)
                                {
                                    for (y = 0; y < _tiles[x].Count; y++)
                                    {
                                        if (_tiles[x][y].Element.Equals(s))
                                        {
                                            found = true;
                                            break;
                                        }
                                    }
                                    if (found)
                                        break;
                                }
                                // GetNeighborTiles reads _power, so with a Bomb or Magic Powder
                                // armed the highlight covers its whole reach; a lone tile gets no
                                // highlight.
                                var neighbors = GetNeighborTiles(tag, x, y);
                                if (neighbors.Count <= 1)
                                    return;

                                foreach (var t in neighbors)
                                    t.Element.Opacity = 0.9;
                                
                            }
                            catch (Exception){}
                        };

                        // Leaving any tile resets every tile's opacity, clearing whatever the last
                        // hover lit.
                        _tiles[i][j].Element.MouseLeave += (s, e) =>
                        {
                            foreach (var item in _tiles)
                                foreach (var t in item)
                                    t.Element.Opacity = 1;
                        };

                        panelV.Children.Add(_tiles[i][j].Element);
                    }
                }
                // A column with no saved tiles is dropped so _tiles never holds an empty list.
                if (list.Count == 0)
                {
                    _tiles.Remove(list);
                    continue;
                }

                panel.Children.Add(panelV);
            }

            // The count of Colorful blocks is drawn once, 0 to 4; the indices assume a full Col
            // by Row grid, which holds here because gameSave is null.
            var colorfulCount = random.Next(5);
            if (gameSave == null && includeColorfulBlock)
                for (var i = 0; i < colorfulCount; i++)
                    _tiles[random.Next(Col)][random.Next(Row)].Element.Tag = BlockType.Colorful;

            // A new background is drawn for every new game, including the about view.
            RandomlyChangeGameBackground();

            Board.Children.Add(panel);
        }

        /// <summary>
        /// Shows powerSection while any power group holds at least one button, and collapses it
        /// when all are empty.
        /// </summary>
        private void UpdatePowerSeparatorVisibility()
        {
            powerSection.Visibility = 
                pgUndo.Children.OfType<Button>().Any()
                || pgWizardWhite.Children.OfType<Button>().Any()
                || pgWizardGreen.Children.OfType<Button>().Any()
                || pgWizardBlue.Children.OfType<Button>().Any()
                || pgWizardGold.Children.OfType<Button>().Any()
                || pgWizardRed.Children.OfType<Button>().Any()
                || pgBomb.Children.OfType<Button>().Any()
                || pgMagicPowder.Children.OfType<Button>().Any()
                    ? Visibility.Visible 
                    : Visibility.Collapsed;
        }

        /// <summary>
        /// Without force, ends a real game: an empty board earns a 255000 bonus before the score
        /// board shows the final score and time.
        /// </summary>
        private void EndGame(bool force = false)
        {
            _timer.Stop();
            IsPlaying = false;

            if (force)
                return;

            if (_tiles.Count == 0)
                GameScore += 255000;

            scoreBoard.Show(GameScore, GameTime);
        }

        /// <summary>
        /// tileType is the block type's number. The about view scores linearly, e.g. 3 tiles of
        /// type 2 give 30.
        /// </summary>
        private long GetScore(int tileType, int tileCount)
        {
            if (_aboutView)
                return tileCount * tileType * 5;

            // Each tile adds a seventh of the running total, the square root carried from the step
            // before and i times (type + 5), so large groups pay far more than their size. For
            // type 1 and 2 tiles: step 1 adds 0 + 7 + 6 = 13, score becomes 3; step 2 adds 1 + 3 +
            // 12 = 16, total 29.
            var score = 7;
            var total = 0;
            var type = tileType + 5;
            for (var i = 1; i <= tileCount; i++)
            {
                var points = i * type;
                total += (total / 7) + score + points;
                score = (int)Math.Sqrt(total);
            }
            return total;
        }

        /// <summary>
        /// Only neighbours to the right and above are compared, which covers every adjacent pair
        /// once. The bounds check on j for column i+1 is needed because columns can have different
        /// heights after collapsing. A Colorful tile matches any type, so a pair that holds one is
        /// a move.
        /// </summary>
        private bool GameIsEnd()
        {
            // Any adjacent pair of the same type, or with a Colorful tile in it, is still a move,
            // so the game goes on.
            for (var i = 0; i < _tiles.Count; i++)
                for (var j = 0; j < _tiles[i].Count; j++)
                {
                    var colorful = _tiles[i][j].Element.Tag.Equals(BlockType.Colorful);
                    if (j < _tiles[i].Count - 1 && (colorful || _tiles[i][j + 1].Element.Tag.Equals(BlockType.Colorful) || _tiles[i][j].Element.Tag.Equals(_tiles[i][j + 1].Element.Tag)))
                        return false;

                    if (i < _tiles.Count - 1 && j < _tiles[i + 1].Count && (colorful || _tiles[i + 1][j].Element.Tag.Equals(BlockType.Colorful) || _tiles[i][j].Element.Tag.Equals(_tiles[i + 1][j].Element.Tag)))
                        return false;
                }

            // An empty board leaves no tile to use a power on, so the game ends and earns its bonus.
            if (_tiles.Count == 0)
                return true;

            // With no move left, the game continues while any Wizard, Bomb or Magic Powder button
            // remains; Undo buttons are not counted, so a board with only Undo left ends.
            return
                        !pgWizardWhite.Children.OfType<Button>().Any()
                        && !pgWizardGreen.Children.OfType<Button>().Any()
                        && !pgWizardBlue.Children.OfType<Button>().Any()
                        && !pgWizardGold.Children.OfType<Button>().Any()
                        && !pgWizardRed.Children.OfType<Button>().Any()
                        && !pgBomb.Children.OfType<Button>().Any()
                        && !pgMagicPowder.Children.OfType<Button>().Any();
        }

        /// <summary>
        /// Plays one click at column x, row y: changes or removes the tile's group when it has more
        /// than one tile, awards or uses up a power, compacts the board and ends the game when
        /// GameIsEnd says so.
        /// </summary>
        private void Collapse(int x, int y)
        {
            // The group grows from the clicked tile's own type, so clicking a Colorful tile joins
            // only other Colorful tiles, while a coloured tile can reach past Colorful tiles to
            // more of its colour.
            var tiles = GetNeighborTiles(_tiles[x][y].Element.Tag, x, y);
            if (tiles.Count > 1)
            {
                // The snapshot is taken before any tile changes, so Undo returns the board as it
                // was before this move.
                SnapshotCurrentState();

                // Magic Powder rerolls the type of every tile in its reach from _blockTypes and
                // removes nothing, so it neither scores nor collapses tiles.
                if (_power == PowerType.MagicPowder)
                {
                    var random = new Random();
                    foreach (var t in tiles)
                        t.Element.Tag = _blockTypes[random.Next(_blockTypes.Count())];
                }
                else
                {
                    // The score uses the clicked tile's type, which is tiles[0] because
                    // GetNeighborTiles puts the origin first.
                    GameScore += GetScore((int) tiles[0].Element.Tag, tiles.Count);
                    foreach (var t in tiles)
                        t.Collapse();
                }
                
                // Only a move made without a power can earn a new one; a move that used a power
                // earns nothing.
                switch (_power)
                {
                    default:
                        // Group size picks the reward: more than 12 gives a Bomb, 9 to 12 Magic
                        // Powder, 7 or 8 a Wizard, 5 or 6 an Undo while fewer than MaxUndo Undo
                        // buttons are held, and 2 to 4 nothing; e.g. a group of 10 earns Magic
                        // Powder.
                        if (tiles.Count > 12)
                        {
                            var button = new Button { Style = (Style)FindResource("BombStyle"), Tag = PowerType.Bomb };
                            button.Click += Power_OnClick;
                            pgBomb.Children.Add(button);
                        }
                        else if (tiles.Count > 8)
                        {
                            var button = new Button { Style = (Style)FindResource("MagicPowderStyle"), Tag = PowerType.MagicPowder };
                            button.Click += Power_OnClick;
                            pgMagicPowder.Children.Add(button);
                        }
                        else
                        {
                            if (tiles.Count > 6)
                            {
                                // Draws a value from 1 to 5 and casts it to PowerType; the switch
                                // files the button under the matching Wizard group.
                                var powerType = (PowerType)new Random().Next(1, 6);
                                var button = new Button { Style = (Style)FindResource("WizardStyle"), Tag = powerType };
                                button.Click += Power_OnClick;
                                switch (powerType)
                                {
                                    case PowerType.WizardWhite:
                                        pgWizardWhite.Children.Add(button);
                                        break;
                                    case PowerType.WizardGreen:
                                        pgWizardGreen.Children.Add(button);
                                        break;
                                    case PowerType.WizardBlue:
                                        pgWizardBlue.Children.Add(button);
                                        break;
                                    case PowerType.WizardGold:
                                        pgWizardGold.Children.Add(button);
                                        break;
                                    case PowerType.WizardRed:
                                        pgWizardRed.Children.Add(button);
                                        break;
                                }
                            }
                            else if (tiles.Count > 4 && pgUndo.Children.OfType<Button>().Count() < MaxUndo)
                            {
                                var button = new Button { Style = (Style)FindResource("UndoStyle"), Tag = PowerType.Undo };
                                button.Click += Power_OnClick;
                                pgUndo.Children.Add(button);
                            }
                        }
                        break;
                    // These are the values an armed power can hold, so each breaks without
                    // awarding anything.
                    case PowerType.Undo:
                    case PowerType.Bomb:
                    case PowerType.MagicPowder:
                    case PowerType.WizardWhite:
                    case PowerType.WizardGreen:
                    case PowerType.WizardBlue:
                    case PowerType.WizardGold:
                    case PowerType.WizardRed:
                        break;
                }

                // The power is cleared only when a move took place; a click on a lone tile leaves
                // an armed power armed.
                _power = PowerType.None;
                UpdatePowerSeparatorVisibility();
            }

            // Compaction runs after every click: collapsed tiles leave their columns and the tiles
            // above slide down to lower indices.
            for (var i = 0; i < _tiles.Count; i++)
            {
                var collapsedTiles = _tiles[i].Where(t => t.IsCollapsed).ToList();
                foreach (var c in collapsedTiles)
                    _tiles[i].Remove(c);

                // When an empty column is removed, the next column moves into index i, so i is
                // stepped back to visit it.
                if (_tiles[i].Count != 0) continue;
                _tiles.Remove(_tiles[i]);
                i--;
            }

            if (GameIsEnd())
                EndGame();
        }

        /// <summary>
        /// Flood fill from column x, row y matching type. Every call adds to the same list, so a
        /// non-null result is that list and null only means this tile was turned away. Steps follow
        /// list indices, so a move to a neighbour column needs that column to reach row y.
        /// </summary>
        private List<Tile> GetNeighborTiles(object type, int x, int y, List<Tile> tiles = null)
        {
            // The top call records the origin for the reach check and starts the list with the
            // clicked tile.
            if (tiles == null)
            {
                _x0 = x;
                _y0 = y;
                tiles = new List<Tile> { _tiles[x][y] };
            }
            else
            {
                // A tile already taken, or whose type is neither Colorful nor type, is normally
                // turned away.
                if (tiles.Contains(_tiles[x][y]) 
                    || (!_tiles[x][y].Element.Tag.Equals(BlockType.Colorful) && !_tiles[x][y].Element.Tag.Equals(type)))
                {
                    // With a Bomb or Magic Powder armed, a turned-away tile of any type is still
                    // taken when it lies within two columns and two rows of the origin, a 5 by 5
                    // square; the fill also goes on from it, reaching same-type tiles joined to
                    // that square.
                    if (!tiles.Contains(_tiles[x][y])
                        && (_power == PowerType.Bomb || _power == PowerType.MagicPowder)
                        && Math.Abs(x - _x0) < 3 
                        && Math.Abs(y - _y0) < 3)
                        tiles.Add(_tiles[x][y]);
                    else
                        return null;
                }
                else
                    tiles.Add(_tiles[x][y]);
            }

            // Left and right neighbours share row index y; the bounds checks skip columns too
            // short to have that row.
            if (x > 0 && _tiles[x - 1].Count > y)
            {
                var result = GetNeighborTiles(type, x - 1, y, tiles);
                if (result != null)
                    tiles = result;
            }

            if (x < _tiles.Count - 1 && _tiles[x + 1].Count > y)
            {
                var result = GetNeighborTiles(type, x + 1, y, tiles);
                if (result != null)
                    tiles = result;
            }

            // Up and down stay within column x, bounded by its own height.
            if (y > 0)
            {
                var result = GetNeighborTiles(type, x, y - 1, tiles);
                if (result != null)
                    tiles = result;
            }

            if (y < _tiles[x].Count - 1)
            {
                var result = GetNeighborTiles(type, x, y + 1, tiles);
                if (result != null)
                    tiles = result;
            }

            // Returns the full group, including the origin; a group of one means the clicked tile
            // has no match.
            return tiles;
        }

        #endregion

        #region Power

        /// <summary>
        /// Arms the clicked power and removes its button at once, so a power is used up when chosen
        /// rather than when applied.
        /// </summary>
        private void Power_OnClick(object sender, RoutedEventArgs e)
        {
            var button = (Button)sender;
            _power = (PowerType)button.Tag;

            switch (_power)
            {
                case PowerType.WizardWhite:
                    pgWizardWhite.Children.Remove(button);
                    break;
                case PowerType.WizardGreen:
                    pgWizardGreen.Children.Remove(button);
                    break;
                case PowerType.WizardBlue:
                    pgWizardBlue.Children.Remove(button);
                    break;
                case PowerType.WizardGold:
                    pgWizardGold.Children.Remove(button);
                    break;
                case PowerType.WizardRed:
                    pgWizardRed.Children.Remove(button);
                    break;
                case PowerType.Bomb:
                    pgBomb.Children.Remove(button);
                    break;
                case PowerType.MagicPowder:
                    pgMagicPowder.Children.Remove(button);
                    break;
                // Undo acts right away instead of waiting for a tile click; the button is removed
                // before the pop, and when no snapshot is left the method returns with _power
                // still set to Undo.
                case PowerType.Undo:
                    pgUndo.Children.Remove(button);
                    var tiles = PopLastSnapshot();
                    if (tiles == null)
                        return;

                    // The snapshot's cloned tiles replace the board, and each is given the current
                    // tile size through Tile.Undo.
                    _tiles = tiles;
                    foreach (var col in _tiles)
                        foreach (var t in col)
                            t.Undo(Board.ActualWidth / Col, Board.ActualHeight / Row);

                    _power = PowerType.None;
                    break;
                case PowerType.None:
                    break;
            }

            UpdatePowerSeparatorVisibility();
        }

        /// <summary>
        /// Clones each tile column by column; at MaxUndo copies the oldest is dropped, so after
        /// four moves only the states before moves two, three and four can be restored.
        /// </summary>
        private void SnapshotCurrentState()
        {
            var snapshot = new List<List<Tile>>();
            foreach (var col in _tiles)
                snapshot.Add(new List<Tile>(col.Select(tile => tile.Clone())));

            if (_lastStates.Count >= MaxUndo) _lastStates.RemoveAt(0);
            _lastStates.Add(snapshot);
        }

        /// <summary>
        /// Returns and removes the newest snapshot, so repeated undos walk back one move at a time;
        /// null when none is stored.
        /// </summary>
        private List<List<Tile>> PopLastSnapshot()
        {
            if (!_lastStates.Any())
                return null;

            var snapshot = _lastStates.Last();
            _lastStates.Remove(snapshot);

            return snapshot;
        }
        #endregion

        #region Method

        /// <summary>
        /// ExitCommand goes through Close, so the closing handler with its poll and save still
        /// runs.
        /// </summary>
        private void InitCommands()
        {
            ExitCommand = new RelayCommand(Close);
            AboutCommand = new RelayCommand(About);
            FullScreenCommand = new RelayCommand(ExecuteFullScreen);
            PlayBackgroundMusicCommand = new RelayCommand(ExecutePlayBackgroundMusic);
            NewGameCommand = new RelayCommand(() => NewGame());
            // The score board command is enabled only while the score board is hidden.
            ShowScoreBoardCommand = new RelayCommand(ShowScoreBoard, () => !scoreBoard.IsVisible);
        }

        public ICommand AboutCommand { get; private set; }

        /// <summary>
        /// Replaces the board with the about picture cut into tiles; the game in progress is ended
        /// and not saved.
        /// </summary>
        private void About()
        {
            // Deals an about board with three block types and no Colorful tiles; _aboutView is set
            // only after NewGame returns, since NewGame clears it.
            NewGame(new[] { BlockType.AboutBlock1, BlockType.AboutBlock2, BlockType.AboutBlock3 }, false);
            _aboutView = true;

            var image = new BitmapImage(new Uri("pack://application:,,,/Resources/about.jpg", UriKind.Absolute));
            // Each tile's share of the image, e.g. an 1800 by 1000 pixel image gives 100 by 100
            // slices, and the tile at column 0, row 0 takes the slice starting at 1700, 900.
            var bw = image.PixelWidth / (double) Col;
            var bh = image.PixelHeight / (double) Row;

            for (var i = 0; i < Col; i++)
                for (var j = 0; j < Row; j++)
                {
                    // The DataContext is set to Collapsed so that the "Tile" template hides the
                    // block face. The crop takes the mirrored slice so that, after the
                    // 180 degree rotation, the tiles form the upright image.
                    _tiles[i][j].Element.DataContext = Visibility.Collapsed;
                    _tiles[i][j].Element.Background = new ImageBrush(new CroppedBitmap(image, new Int32Rect((int) ((Col - i - 1)*bw), (int) ((Row - j - 1)*bh), (int) bw, (int) bh)));
                }
        }

        public ICommand FullScreenCommand { get; set; }

        /// <summary>
        /// Toggles between a borderless, topmost, maximised window and a normal bordered one; any
        /// state other than Normal switches back to Normal.
        /// </summary>
        private void ExecuteFullScreen()
        {
            if (WindowState == WindowState.Normal)
            {
                Topmost = true;
                WindowStyle = WindowStyle.None;
                WindowState = WindowState.Maximized;
            }
            else
            {
                Topmost = false;
                WindowStyle = WindowStyle.SingleBorderWindow;
                WindowState = WindowState.Normal;
            }
        }

        public ICommand PlayBackgroundMusicCommand { get; set; }

        /// <summary>
        /// The player is created once, set to repeat and loaded from the bundled mp3; later calls
        /// only play or stop it.
        /// </summary>
        private void ExecutePlayBackgroundMusic()
        {
            if (_musicPlayer == null)
            {
                _musicPlayer = new ExtendedMediaPlayer { IsRepeating = true };
                _musicPlayer.OpenResourceFile(
                    new Uri("pack://application:,,,/Resources/bg-music.mp3"));
            }

            // The Music toggle writes its new state to BackgroundMusicOn before this runs, and on
            // load the setting holds the saved state, so "on" means the music should play.
            if (Settings.Default.BackgroundMusicOn)
                _musicPlayer.Play();
            else
                _musicPlayer.Stop();
        }

        /// <summary>
        /// Does nothing when no player has been created yet.
        /// </summary>
        public void StopBackgroundMusic()
        {
            if (_musicPlayer != null)
                _musicPlayer.Stop();
        }

        public ICommand NewGameCommand { get; private set; }

        public ICommand ShowScoreBoardCommand { get; private set; }

        /// <summary>
        /// In the about view the picture tiles are removed from Board before the score board is
        /// shown; a game board is left in place.
        /// </summary>
        private void ShowScoreBoard()
        {
            if (_aboutView)
                Board.Children.Clear();

            scoreBoard.Show();
        }

        public ICommand ExitCommand { get; set; }

        #endregion

        #region Save/Load game

        /// <summary>
        /// Writes the board to save.dat in the working folder and reports false on any exception;
        /// the closing handler ignores the result.
        /// </summary>
        private bool SaveGame()
        {
            try
            {
                // Slots with no tile stay null; since _tiles is packed, present tiles fill each
                // column from row 0.
                var gameSave = new GameSave { GameScore = GameScore, GameTime = GameTime, Tiles = new BlockType?[Col, Row] };
                for (var i = 0; i < _tiles.Count; i++)
                    for (var j = 0; j < _tiles[i].Count; j++)
                        gameSave.Tiles[i, j] = (BlockType) _tiles[i][j].Element.Tag;

                // Any old save is deleted so CreateNew can create the file.
                if (File.Exists("save.dat"))
                    File.Delete("save.dat");

                // Layout: score as Int64, time as Int64 ticks, then for each column and row a bool
                // for presence and an Int32 type, 0 when absent; 8 + 8 + 180 * 5 = 916 bytes in
                // all.
                using (var writer = new BinaryWriter(File.Open("save.dat", FileMode.CreateNew)))
                {
                    writer.Write(gameSave.GameScore);
                    writer.Write(gameSave.GameTime.Ticks);
                    for (var i = 0; i < Col; i++)
                        for (var j = 0; j < Row; j++)
                        {
                            var tile = gameSave.Tiles[i, j];
                            writer.Write(tile.HasValue);
                            writer.Write(tile.HasValue ? (int) tile.Value : 0);
                        }
                }
            }
            catch (Exception)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Reads save.dat in the order SaveGame writes it; returns null when there is no file or
        /// any read fails.
        /// </summary>
        private static GameSave LoadGame()
        {
            if (!File.Exists("save.dat"))
                return null;

            try
            {
                GameSave save;
                using (var reader = new BinaryReader(File.OpenRead("save.dat")))
                {
                    save = new GameSave
                    {
                        GameScore = reader.ReadInt64(),
                        GameTime = new TimeSpan(reader.ReadInt64()),
                        Tiles = new BlockType?[Col, Row]
                    };
                    for (var i = 0; i < Col; i++)
                        for (var j = 0; j < Row; j++)
                        {
                            var hasValue = reader.ReadBoolean();
                            var value = reader.ReadInt32();
                            if (hasValue)
                                save.Tiles[i, j] = (BlockType) value;
                        }
                }
                // The file is deleted after a good read so a save is restored only once; after a
                // failed read the file stays.
                File.Delete("save.dat");
                return save;
            }
            catch (Exception)
            {
                return null;
            }
        }

        #endregion

        #region INotifyPropertyChanged

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// CallerMemberName fills in the calling property's name, so setters call this with no
        /// argument.
        /// </summary>
        [NotifyPropertyChangedInvocator]
        private void RaisePropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        #endregion
    }
}
