using System;

namespace Collapse
{
    /// <summary>
    /// A serializable game snapshot holding score, elapsed time and a grid of optional block types.
    /// </summary>
    [Serializable]
    class GameSave
    {
        public long GameScore { get; set; }

        public TimeSpan GameTime { get; set; }

        public BlockType?[,] Tiles { get; set; }
    }
}
