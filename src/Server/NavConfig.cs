namespace Gnomes.Server
{
    // Padrões da navegação dos gnomos: buscas de caminho, escolha de itens e
    // baús, memória de buracos, grupos de itens e chegada.
    internal static class NavConfig
    {
        // Quantas buscas de caminho cada gnomo segura ao mesmo tempo.
        public static readonly int Jobs = 3;

        // Quantos candidatos vão na escolha do item, e quantos deles têm o
        // caminho conferido na mesma varredura.
        public static readonly int ItemCandidates = 12;
        /// <summary>
        /// Up to 8 of the 12 item candidates have their path checked in the same sweep. For chests
        /// it is 6 of 8.
        /// </summary>
        public static readonly int ItemVerifyAhead = 8;

        // O mesmo, para os baús.
        public static readonly int ChestCandidates = 8;
        public static readonly int ChestVerifyAhead = 6;

        // Busca a partir de onde cada gnomo está, para os itens perto.
        public static readonly bool NearFlood = true;

        // Memória do jeito de sair de um buraco.
        public static readonly bool PocketMemory = true;

        // Buscas de longe em paralelo e o descanso mínimo entre o começo de uma
        // e o da próxima.
        public static readonly int FarJobs = 1;
        /// <summary>
        /// With one far search at a time, a new one can start at most every 1.5 s.
        /// </summary>
        public static readonly float FarStartCooldown = 1.5f;

        // Orçamento de cada busca, em posições visitadas; baús procuram mais
        // fundo.
        public static readonly int SearchBudget = 24000;
        /// <summary>
        /// A chest search may visit 2.5 times as many positions as an item search (60000 against
        /// 24000).
        /// </summary>
        public static readonly int ChestSearchBudget = 60000;

        // Até onde olhar adiante no terreno.
        public static readonly float LookAheadMaxDistance = 30f;

        // Varredura de alcance.
        public static readonly int ReachBlocks = 12;
        public static readonly int ReachBlockBudget = 48;
        /// <summary>
        /// 600 s is ten minutes.
        /// </summary>
        public static readonly float ReachResumeSeconds = 600f;
        public static readonly int ReachQuickResumes = 3;

        // Grupos de itens próximos.
        public static readonly float ClusterRadius = 6f;
        public static readonly int ClusterMinItems = 2;
        public static readonly float ClusterHoldSeconds = 2f;
        public static readonly float ClusterMemorySeconds = 90f;

        // Chegada ao destino.
        public static readonly float ApproachStillSeconds = 0.5f;
        public static readonly float ApproachSlack = 1f;

        // Passo para fora quando o gnomo empaca.
        public static readonly float NudgeDistance = 0.4f;

        public static readonly float EndClearance = 0.05f;
        public static readonly float RunnerDiagnosticSeconds = 5f;
    }
}
