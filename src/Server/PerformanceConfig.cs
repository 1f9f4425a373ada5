namespace Gnomes.Server
{
    // Fusão de pilhas iguais de itens: raio, intervalo e orçamento por vez.
    internal static class PerformanceConfig
    {
        public static readonly bool MergeEnabled = true;
        public static readonly float Radius = 3f;
        public static readonly float Interval = 2f;
        /// <summary>
        /// Milliseconds of work allowed per pass. A pass runs every 2 s.
        /// </summary>
        public static readonly float BudgetMs = 1f;

        // Distância mínima do jogador.
        public static readonly float PlayerSafe = 2.5f;

        // 0 desliga.
        public static readonly float StuckSeconds = 0f;
    }
}
