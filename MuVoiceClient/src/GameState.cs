using System;

namespace MuVoiceClient
{
    /// <summary>O que o cliente de voz sabe do jogo a cada leitura; um GameState novo e "sem jogo".</summary>
    internal sealed class GameState
    {
        public bool GameRunning;
        public bool WindowFocused;
        public bool ChatInputOpen;
        public bool InGame;
        public IntPtr GameHwnd = IntPtr.Zero;
        public string CharName;
        public float X, Y;   // em tiles do mapa
        public byte Map;
    }
}
