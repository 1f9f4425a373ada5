namespace Gnomes.World
{
    using System.Collections.Generic;

    /// <summary>
    /// Resolve nomes localizados de itens e guarda em cache. O cache de nomes é limpo quando
    /// o idioma muda; o de assets, quando o ItemManager muda (ex.: carregar outro save).
    /// </summary>
    internal static class ItemInfo
    {
        /// <summary>
        /// Keyed by item ID. A fallback where the ID is used as the name is cached too, until the
        /// language version changes.
        /// </summary>
        private static readonly Dictionary<string, string> Names = new Dictionary<string, string>();
        /// <summary>Busca o asset de item pelo ID, em cache.</summary>
        private static readonly Dictionary<string, ItemDataSO> Datas = new Dictionary<string, ItemDataSO>();
        private static ItemManager _datasOwner;

        /// <summary>O ItemDataSO com esse ID (ItemManager.GetItemDataSoByID), ou null.</summary>
        public static ItemDataSO Get(string itemId)
        {
            ItemManager mgr = ItemManager.Instance;
            if (string.IsNullOrEmpty(itemId) || mgr == null) return null;
            // cache por instância: a cada save novo o ItemManager é outro objeto — e o asset
            // em cache de uma cena anterior é destruído ("...it has been destroyed" nos logs).
            if (!ReferenceEquals(mgr, _datasOwner)) { Datas.Clear(); _datasOwner = mgr; }
            // Unity's overloaded null check treats a destroyed asset as missing, so it is looked
            // up again.
            if (Datas.TryGetValue(itemId, out ItemDataSO cached) && cached != null) return cached;
            ItemDataSO fresh = mgr.GetItemDataSoByID(itemId);
            if (fresh != null)
            {
                // Hard cap: at 2048 entries the whole cache is dropped rather than evicting single
                // entries.
                if (Datas.Count >= 2048) Datas.Clear();
                Datas[itemId] = fresh;
            }
            return fresh;
        }

        /// <summary>Nome localizado do item; o ID se não achar.</summary>
        public static string Name(string itemId)
        {
            if (string.IsNullOrEmpty(itemId)) return "";
            if (_namesVersion != Catedral.Lang.Version) { Names.Clear(); _namesVersion = Catedral.Lang.Version; }
            if (Names.TryGetValue(itemId, out string cached)) return cached;
            // The raw ID is the fallback when there is no asset or its localized name is empty.
            string name = itemId;
            try
            {
                ItemDataSO data = Get(itemId);
                if (data != null)
                {
                    string loc = data.GetLocalizedName();
                    if (!string.IsNullOrEmpty(loc)) name = loc;
                }
            }
            catch { return itemId; } // o asset em cache foi destruído entre saves — não cacheia
            Names[itemId] = name;
            return name;
        }

        /// <summary>
        /// -1 so the first Name call always syncs to the current language version.
        /// </summary>
        private static int _namesVersion = -1;
    }
}
