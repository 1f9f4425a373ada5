// Stand-in for the game's language switch (Catedral.Lang): Portuguese or English text by the current language.
namespace Catedral
{
    public static class Lang
    {
        private static bool _pt = true;

        /// <summary>True while Portuguese is the current language; setting it switches the language.</summary>
        public static bool Pt
        {
            get { return _pt; }
            set
            {
                if (_pt == value) return;
                _pt = value;
                Version++;
            }
        }

        /// <summary>Counts the language changes, so cached texts know when to rebuild.</summary>
        public static int Version { get; private set; }

        public static string T(string pt, string en)
        {
            return _pt ? pt : en;
        }
    }
}
