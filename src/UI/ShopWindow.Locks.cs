using Gnomes.Net;
using Gnomes.World;
using Mirror;
using UnityEngine;

namespace Gnomes.UI;

internal partial class ShopWindow : MonoBehaviour
{
    /// <summary>Dispara os sons da quebra no instante em que cada etapa da animação começa, uma vez cada.</summary>
    private void BreakSounds(int k, float t, bool audible)
    {
        // Stages run 0 to 4, each advanced once per break. The stage is also advanced when not
        // audible, so a muted animation never replays its sounds later. Several stages can pass in
        // one call if t jumps.
        int stage = _breakStage[k];
        if (stage == 0)
        {
            if (audible)
                GameSounds.PlayUi("UI_BUTTON_SELECTION", 0.9f);
            stage = 1;
        }

        if (stage == 1 && t >= ShakeEnd)
        {
            if (audible)
                GameSounds.PlayPlayer("PICKAXE_HIT_ORE", 0.9f);
            stage = 2;
        }

        if (stage == 2 && t >= 0.5f)
        {
            if (audible)
                GameSounds.PlayPlayer("PICKAXE_HIT_GEM", 1f);
            stage = 3;
        }

        if (stage == 3 && t >= 0.75f)
        {
            if (audible)
                GameSounds.PlayUi("UPGRADE_UI_VALIDATION", 0.8f);
            stage = 4;
        }

        // The stage is written back, so the next call resumes from it.
        _breakStage[k] = stage;
    }

    /// <summary>
    /// Começa o balanço do cadeado depois de uma pausa de <see cref="SwingDelay"/>.
    /// </summary>
    private void StartSwing(float now) => _swingAt = now + SwingDelay;

    /// <summary>
    /// Balanço do cadeado em graus: uma oscilação curta cuja amplitude cai até parar, repetida
    /// a cada três segundos e pouco.
    /// </summary>
    private float PadlockSwing()
    {
        float now = Time.unscaledTime;

        // Once a swing has run its 0.3 s, the next one is scheduled. The gap is 3 s plus a
        // fraction from multiples of 0.618034, which never repeats in a short cycle. For example,
        // count 1 gives 3.618 s and count 2 gives 3.236 s.
        if (now - _swingAt >= SwingSeconds)
        {
            _swingCount += 1;
            _swingAt = now + SwingEvery + Mathf.Repeat(_swingCount * 0.618034f, 1f);
        }

        float t = now - _swingAt;
        // Zero while waiting is how callers know to skip the rotation.
        if (t < 0f)
            return 0f;

        // The fade goes from 1 to 0 over the 0.3 s and is squared. The sine runs at 10π rad/s,
        // which is 1.5 cycles in the swing, with a peak of 9 degrees.
        float fade = 1f - t / SwingSeconds;
        // Alterna o sentido a cada batida, pra ele parecer ir e voltar
        return ((_swingCount & 1) == 0 ? 1f : -1f) * SwingAngle * Mathf.Sin(t * 31.415928f) * fade * fade;
    }

    /// <summary>O ponto por onde o cadeado balança, acima dele.</summary>
    private static Vector2 PadlockPivot(Vector2 center) => new Vector2(center.x, center.y - 50f - 50f);

    /// <summary>
    /// Ícone da aba: a cara do gnomo, ou o cadeado enquanto está trancado e no começo da animação de abrir.
    /// </summary>
    private Texture2D GnomeTabIcon(GnomeKind kind)
    {
        // The clamp keeps the index in 0..2 for the per-gnome arrays. Any other kind shares index
        // 2.
        int k = Mathf.Clamp((int)kind, 0, 2);

        // The lock stays until 0.4 s into the break, so the face appears only after the shackle
        // has started to turn.
        if (!ClientState.GnomeUnlocked(kind) || (Breaking(k) && BreakTime(k) < 0.4f))
            return PixelArt.Icon(UiIcon.Lock);

        return PixelArt.HatIcon(kind, false);
    }

    /// <summary>
    /// Aviso na aba de um gnomo quando o chapéu dele chegou e ainda não foi entregue. Um `!` que balança e
    /// pulsa, pra chamar a atenção.
    /// </summary>
    private void DrawHatBadges(float tabX, float tabY, float tabW, float tabH, float tabGap)
    {
        if (Event.current.type != EventType.Repaint)
            return;

        // A ordem é a fixa dos gnomos, e a posição vem da aba de cada um
        foreach (GnomeKind kind in AllGnomeKinds)
        {
            if (ClientState.HatToDeliver(kind))
                DrawHatBadge(new Rect(tabX + TabIndex(TabOf(kind)) * (tabW + tabGap), tabY, tabW, tabH), Mathf.Clamp((int)kind, 0, 2));
        }
    }

    private void DrawHatBadge(Rect tab, int k)
    {
        float now = Time.unscaledTime;
        // raw is 0 when the badge starts entering and reaches 1 after 0.3 s. Past that the
        // back-out curve is skipped and the size is held.
        float raw = (now - _hatBadgeAt[k]) / HatBadgePopSeconds;
        // Entrada com elástico
        float size = 28f * (raw >= 1f ? 1f : FairyQuest.BackOut(raw));
        // Below 1 px nothing is drawn, including the glow.
        if (size < 1f)
            return;

        // The bob is rounded so the badge moves in whole pixels and does not blur.
        Vector2 p = new Vector2(tab.xMax - 8f, tab.y + 4f + Mathf.Round(Mathf.Sin(now * FairyQuest.BobSpeed)));
        float pulse = FairyQuest.Pulse(now);

        // O halo que pulsa atrás do aviso
        Color g = FairyQuest.GlowColor;
        Ui.Glow(new Rect(p.x - size * 1.1f, p.y - size * 1.1f, size * 2.2f, size * 2.2f), new Color(g.r, g.g, g.b, 0.22f + 0.2f * pulse));
        Ui.Icon(new Rect(p.x - size / 2f, p.y - size / 2f, size, size), PixelArt.ExclaimBadge, 1f);
    }

    /// <summary>
    /// A aba de um gnomo ainda trancado, ou em animação de abertura: o retrato por baixo, a cortina, as
    /// correntes, o cadeado e a oferta do chapéu.
    /// Devolve true quando desenhou a aba no lugar do conteúdo normal.
    /// </summary>
    private bool DrawLockedTab(Rect card, Rect inner, GnomeKind kind)
    {
        int k = Mathf.Clamp((int)kind, 0, 2);
        bool unlocked = ClientState.GnomeUnlocked(kind);
        bool breaking = Breaking(k);

        if (unlocked && !breaking)
            return false;

        // The filter view is cleared whenever this tab covers the content.
        _filterView = FilterView.None;

        // A value of -1 means locked and not breaking. DrawPadlock takes its still branch on t <
        // 0, and DrawHatOffer treats t >= 0 as the animation.
        float t = breaking ? BreakTime(k) : -1f;

        // O retrato aparece como espiando enquanto está trancado e no começo da quebra
        bool peek = !unlocked || t < 0.5f;

        // O retrato por baixo não recebe o mouse; só desarma o bloqueio que foi ligado aqui
        bool wasBlocked = Ui.MouseBlocked;
        // The previous blocked state is kept so an outer block is not released here.
        Ui.BlockMouse();
        DrawGnomeProfile(inner, kind, peek);
        if (!wasBlocked)
            Ui.UnblockMouse();

        // Cortina: cobre a aba e some a partir da metade da quebra, em 0.6 s
        float curt = t < 0.5f ? 0f : Mathf.Clamp01((t - 0.5f) / 0.6f);

        Rect veilRect = new Rect(card.x + 3f, card.y + 3f, card.width - 6f, card.height - 6f);

        if (curt < 1f)
            Ui.Solid(veilRect, new Color(VeilColor.r, VeilColor.g, VeilColor.b, VeilAlpha * (1f - curt)));

        Vector2 lockCenter = card.center;

        Ui.Glow(new Rect(lockCenter.x - 190f, lockCenter.y - 190f, 380f, 380f), new Color(LockGlow.r, LockGlow.g, LockGlow.b, 0.16f * (1f - curt)));

        // Durante a quebra o cadeado não balança
        float swing = breaking ? 0f : PadlockSwing();

        // As correntes prendem no cadeado já girado em volta do pivô
        Vector2 shackleCenter = lockCenter;
        if (swing != 0f)
        {
            Vector2 pivot = PadlockPivot(lockCenter);
            // The padlock centre is rotated by the swing angle around the pivot, so the chains end
            // where the swung lock is drawn.
            shackleCenter = pivot + (Vector2)(Quaternion.Euler(0f, 0f, swing) * (lockCenter - pivot));
        }

        DrawChains(card, shackleCenter, t);

        DrawPadlock(lockCenter, t, swing);

        using (Enter(2))
            DrawHatOffer(lockCenter, kind, k, t);

        return true;
    }

    /// <summary>As quatro correntes, dos cantos da aba até o cadeado, encurtando na quebra.</summary>
    /// <param name="center">Onde a corrente termina: o centro do cadeado, já com o balanço.</param>
    private static void DrawChains(Rect card, Vector2 center, float t)
    {
        if (Event.current.type != EventType.Repaint)
            return;

        Texture2D chain = PixelArt.Chain;
        Texture2D anchor = PixelArt.ChainAnchor;
        float size = 30f;
        // Comprimento da imagem da corrente em pixels
        float chainArtLength = 54f;

        // The chains start shrinking at 0.5 s, with quadratic easing over 0.5 s, and are gone by
        // 1.0 s.
        float shrink = t < 0.5f ? 0f : Mathf.Clamp01((t - 0.5f) / 0.5f);
        shrink *= shrink;

        // Somem depois de 0.75 s de quebra, e tremem enquanto o cadeado treme
        float fade = t < 0.75f ? 1f : Mathf.Clamp01(1f - (t - 0.75f) / 0.35f);
        if (fade <= 0f)
            return;

        // A 1.5 px jitter is applied to the chain rect only while the lock shakes.
        float shake = t >= 0f && t < ShakeEnd ? Mathf.Sin(t * 70f) * 1.5f : 0f;

        for (int i = 0; i < 4; i++)
        {
            // Bit 0 picks right and bit 1 picks bottom: 0 is top-left, 1 top-right, 2 bottom-left,
            // 3 bottom-right.
            bool right = i == 1 || i == 3;
            bool bottom = i >= 2;

            // As pontas nas quinas da aba, levemente para dentro
            Vector2 anchorPos = new Vector2(right ? card.xMax - AnchorInset : card.x + AnchorInset, bottom ? card.yMax - AnchorInset : card.y + AnchorInset);

            Vector2 to = center - anchorPos;
            float angle = Mathf.Atan2(to.y, to.x) * Mathf.Rad2Deg;
            // The extra 6 px pushes the chain end slightly under the padlock.
            float full = to.magnitude + 6f;
            // The UV window below covers the last `length` of the full chain, so the links do not
            // restart as it shortens. For example, full 200 and length 150 give u from 50/54 ≈
            // 0.93 with a width of 150/54 ≈ 2.78 tiles.
            float length = full * (1f - shrink);
            if (length > 1f)
                // A corrente cortada encurta puxando a ponta pro cadeado
                DrawTiled(new Rect(anchorPos.x, anchorPos.y - size / 2f + shake, length, size), chain,
                    new Rect((full - length) / chainArtLength, 0f, length / chainArtLength, 1f), angle, anchorPos, fade);

            float a = 30f;
            DrawArt(new Rect(anchorPos.x - a / 2f, anchorPos.y - a / 2f, a, a), anchor, 0f, anchorPos, fade);
        }
    }

    /// <summary>
    /// O cadeado. Trancado, balança em volta do pivô; na quebra, treme, a haste sobe e vira, e depois
    /// os pedaços do corpo e a haste se espalham e caem, girando, até sumir.
    /// </summary>
    private static void DrawPadlock(Vector2 center, float t, float swing)
    {
        if (Event.current.type != EventType.Repaint)
            return;

        float w = 120f;
        float h = 100f;
        Rect bodyRect = new Rect(center.x - w / 2f, center.y - h / 2f, w, h);

        float sw = 80f;
        float sh = 70f;
        Rect shackleRect = new Rect(center.x - sw / 2f, bodyRect.y - 55f, sw, sh);

        // While locked, body and shackle rotate around the same pivot so they swing as one piece.
        if (t < 0f)
        {
            Vector2 pivot = PadlockPivot(center);

            DrawArt(shackleRect, PixelArt.LockShackle, swing, pivot);
            DrawArt(bodyRect, PixelArt.LockBody, swing, pivot);
            return;
        }

        if (t < 0.5f)
        {
            // The shake is a 7 Hz shake of up to 8 degrees, ramping in over 0.08 s.
            float shake = t >= 0f && t < ShakeEnd ? Mathf.Sin(t * Mathf.PI * 2f * 7f) * 8f * Mathf.Min(1f, t / 0.08f) : 0f;

            // A haste sobe um pouco depois do tremor, antes de virar
            const float rise = 20f;
            // After the shake the shackle eases out over 0.15 s. At lift 0.5 the rise is 20 × (1 −
            // 0.25) = 15 px.
            float lift = t < ShakeEnd ? 0f : Mathf.Clamp01((t - ShakeEnd) / 0.15f);
            float riseT = rise * (1f - (1f - lift) * (1f - lift));

            Rect s = new Rect(shackleRect.x, shackleRect.y - riseT, shackleRect.width, shackleRect.height);
            Vector2 sPivot = new Vector2(s.x + 10f, s.yMax - 5f);

            // Durante o tremor o cadeado todo treme; depois dele, só a haste vira
            if (shake != 0f)
                DrawArt(s, PixelArt.LockShackle, shake, center);
            else
                DrawArt(s, PixelArt.LockShackle, -28f * lift, sPivot);

            DrawArt(bodyRect, PixelArt.LockBody, shake, center);
            return;
        }

        // st is the time since the fall began at 0.5 s. The fade starts at 0.8 s and reaches 0 at
        // 1.1 s.
        float st = t - 0.5f;
        float fade = t < 0.8f ? 1f : Mathf.Clamp01(1f - (t - 0.8f) / 0.3f);

        // Cada pedaço do corpo vai pra sua direção e gira em torno de si mesmo
        PixelArt.LockPieces(out Texture2D[] pieces, out Vector2[] tiles);
        for (int i = 0; i < pieces.Length; i++)
        {
            // Each piece texture is drawn at full body size, so only the offset moves it. The
            // pivot is the piece's own spot, with tile coordinates times 5 px.
            Vector2 piecePivot = new Vector2(bodyRect.x + tiles[i].x * LockArt, bodyRect.y + tiles[i].y * LockArt);
            Vector2 rel = piecePivot - center;
            float outX = rel.x * 3.2f * st;
            // There is an upward start of −260 px/s and a 1300 term that pulls it down. A piece
            // level with the centre is back at its start height at st = 0.2 (−52 + 52).
            float outY = (-260f + rel.y * 2f) * st + 1300f * st * st;
            // Pieces alternate spin direction by index, and later ones spin faster.
            float rot = (i % 2 == 1 ? 1f : -1f) * (200f + 40f * i) * st;
            DrawArt(new Rect(bodyRect.x + outX, bodyRect.y + outY, w, h), pieces[i], rot, new Vector2(piecePivot.x + outX, piecePivot.y + outY), fade);
        }

        // A haste sobe um pouco e cai, rodando
        float dy = -120f * st + 1300f * st * st;
        // The −20 px and −28° continue from where the rise and turn ended, so the shackle does not
        // jump at 0.5 s.
        Rect s2 = new Rect(shackleRect.x + 90f * st, shackleRect.y - 20f + dy, shackleRect.width, shackleRect.height);
        DrawArt(s2, PixelArt.LockShackle, -28f - 220f * st, s2.center, fade);

        // O lampejo no início da queda, que some logo
        float flashFade = st < 0.15f ? 1f - st / 0.15f : 0f;
        // The flash shows only for the first 0.15 s of the fall.
        if (flashFade > 0f)
            Ui.Glow(new Rect(center.x - 170f, center.y - 170f, 340f, 340f), new Color(FlashColor.r, FlashColor.g, FlashColor.b, 0.8f * flashFade));
    }

    /// <summary>A oferta do chapéu do gnomo abaixo do cadeado: o chapéu, o preço em doces e o botão de entregar.</summary>
    /// <param name="center">O centro do cadeado.</param>
    /// <param name="k">O índice do gnomo desta aba.</param>
    private void DrawHatOffer(Vector2 center, GnomeKind kind, int k, float t)
    {
        // The offer is fully visible until 0.3 s into the break and gone by 0.55 s.
        float offerAlpha = t < 0.3f ? 1f : Mathf.Clamp01(1f - (t - 0.3f) / 0.25f);
        if (offerAlpha <= 0.01f)
            return;

        // During the animation the hat is shown as owned and paid, whatever the state says.
        bool animating = t >= 0f;

        bool hasTeam = ClientState.HasTeam;
        bool owned = ClientState.HatOwned(kind) || animating;
        bool ground = ClientState.HatOnGround(kind);

        int cost = ClientState.HatCandyCost(kind);
        int candies = hasTeam ? ClientState.Team.Candies : 0;
        bool afford = candies >= cost || animating;

        // Every early return happens before this point, so GUI.color is always restored at the
        // end.
        Color saved = GUI.color;
        GUI.color = new Color(saved.r, saved.g, saved.b, saved.a * offerAlpha);

        // O chapéu à esquerda do preço em doces; sem preço, o chapéu sozinho no meio
        float hatSize = 80f;
        float rowY = center.y + 50f + 20f;
        // With no cost the price rect stays default and is never used.
        Rect price = cost <= 0 ? default : PriceRect(center, rowY, hatSize, cost);
        float hatX = cost > 0 ? center.x - hatSize - 14f : center.x - hatSize / 2f;
        Rect hat = new Rect(hatX, rowY, hatSize, hatSize);

        if (owned)
        {
            Color tint = PixelArt.HatItemColor(kind);
            float shine = 0.75f + 0.25f * Mathf.Sin(Time.unscaledTime * 3f);
            Ui.Glow(new Rect(hat.x - 36f, hat.y - 30f, hat.width + 72f, hat.height + 60f), new Color(tint.r, tint.g, tint.b, 0.4f * shine));
        }

        Ui.Icon(hat, PixelArt.HatItemIcon(kind, !owned), owned ? 1f : 0.9f);

        // The tooltip is only queued on repaint so it is not added once per GUI event.
        if (!owned && Event.current.type == EventType.Repaint && Ui.MouseOver(hat))
            Ui.Tooltip(ground ? HatOnGroundHint : HatDropsHint);

        if (cost > 0)
        {
            // Doce + quantidade numa linha só
            float si = 44f;
            Ui.Sprite(new Rect(price.x, price.center.y - si / 2f, si, si), PixelArt.Candy, 1f);
            // Without a team the price is not shown in the bad colour, because the shortage is not
            // known.
            Ui.Label(new Rect(price.x + si + 6f, price.y, price.width - si - 6f, price.height), Txt.Int(cost), Ui.H2, !hasTeam || afford ? Ui.Text : Ui.Bad, TextAnchor.MiddleLeft, true);
        }

        // Enquanto a entrega está pendente o botão fica desligado e avisa "Entregando...".
        // Durante a animação de abertura o botão só aparece, sem receber cliques.
        bool deliverPending = Time.unscaledTime < _pendingHat[k];
        bool canDeliver = hasTeam && owned && afford && !deliverPending && !animating;
        // The reason is picked in this order: no team, no hat, not enough candies, then delivery
        // pending.
        string hatReason = !hasTeam ? WaitingServer : !owned ? Catedral.Lang.T("Falta o chapéu", "Hat missing") : !afford ? HatMissingCandies(cost - candies) : deliverPending ? Catedral.Lang.T("Entregando...", "Delivering...") : null;

        Rect okBtn = new Rect(center.x - 170f, rowY + hatSize + 18f, HatButtonW, HatButtonH);
        // The button is drawn enabled during the animation but blocked, so it cannot be clicked.
        // Only a block made here is released.
        bool wasBlocked = Ui.MouseBlocked;
        if (animating)
            Ui.BlockMouse();
        // canDeliver is checked again because the button is also enabled when animating.
        if (Ui.Button(okBtn, Catedral.Lang.T("Entregar o chapéu", "Deliver the hat"), ButtonKind.Green, canDeliver || animating, null, -1, animating ? null : hatReason) && canDeliver)
        {
            // For 1 s the button stays off, so repeated clicks do not send the action twice. It
            // comes back after that even with no reply.
            _pendingHat[k] = Time.unscaledTime + 1f;
            Send(ShopAction.GiveHat, kind, 0, 0);
        }
        if (animating && !wasBlocked)
            Ui.UnblockMouse();

        GUI.color = saved;
    }

    /// <summary>
    /// A caixa do preço em doces, à direita do chapéu.
    /// </summary>
    private static Rect PriceRect(Vector2 center, float rowY, float hatSize, int cost)
    {
        // The 50 px covers the 44 px candy plus the 6 px gap before the number.
        float textW = 50f + Ui.TextWidth(Txt.Int(cost), Ui.H2) + 4f;
        // This centres the 48 px box on the 80 px hat row: (80 − 48) / 2 + 4 = 20 px down.
        return new Rect(center.x + 14f, rowY + (hatSize - 48f) / 2f + 4f, textW, 48f);
    }

    /// <summary>
    /// O texto de quantos doces faltam, guardado enquanto a chave não muda.
    /// </summary>
    private string HatMissingCandies(int missing)
    {
        long key = LangKey(missing);
        // The text is rebuilt only when the key changes, and the cached string is reused
        // otherwise.
        if (!_hatMissingCandies.Needs(key))
            return _hatMissingCandies.Text;

        return _hatMissingCandies.Set(key, Gnomes.Server.TeamProgress.MissingCandiesText(missing));
    }

    /// <summary>
    /// Desenha a imagem rotacionada em volta do pivô, devolvendo GUI.matrix e GUI.color como estavam.
    /// </summary>
    private static void DrawArt(Rect r, Texture2D tex, float angle, Vector2 pivot, float alpha = 1f)
    {
        // The function returns before touching the matrix, so nothing needs restoring on skipped
        // events.
        if (tex == null || alpha <= 0.001f || Event.current.type != EventType.Repaint)
            return;

        Matrix4x4 matrix = GUI.matrix;
        Color color = GUI.color;
        try
        {
            if (angle != 0f)
                GUI.matrix = matrix * Rotation(angle, pivot);
            GUI.color = new Color(color.r, color.g, color.b, color.a * alpha);
            GUI.DrawTexture(r, tex);
        }
        finally
        {
            // finally restores the colour and matrix even if the draw throws.
            GUI.color = color;
            GUI.matrix = matrix;
        }
    }

    /// <summary>
    /// Como DrawArt com um trecho da imagem, repetido ao longo da corrente
    /// (DrawTextureWithTexCoords repete com coordenadas fora do 0-1 numa só chamada).
    /// </summary>
    private static void DrawTiled(Rect r, Texture2D tex, Rect uv, float angle, Vector2 pivot, float alpha)
    {
        if (tex == null || alpha <= 0.001f || Event.current.type != EventType.Repaint)
            return;

        Matrix4x4 matrix = GUI.matrix;
        Color color = GUI.color;
        try
        {
            GUI.matrix = matrix * Rotation(angle, pivot);
            GUI.color = new Color(color.r, color.g, color.b, color.a * alpha);
            GUI.DrawTextureWithTexCoords(r, tex, uv);
        }
        finally
        {
            GUI.color = color;
            GUI.matrix = matrix;
        }
    }

    /// <summary>
    /// This translates the pivot to the origin, rotates around z, and moves it back.
    /// </summary>
    private static Matrix4x4 Rotation(float angle, Vector2 pivot) => Matrix4x4.TRS(pivot, Quaternion.Euler(0f, 0f, angle), Vector3.one) * Matrix4x4.TRS(-pivot, Quaternion.identity, Vector3.one);

    /// <summary>O aviso do botão Juntar: uma das 3 é sorteada e o que acontece por ela.</summary>
    private static string MergeNote => Catedral.Lang.T("Uma das 3 é sorteada. Se não subir, só ela volta.", "One of the 3 is picked at random. If it fails, only that one comes back.");

    private void ResetMerge()
    {
        _mergeSelected.Clear();
        _mergeScroll = 0f;
    }

    private void DrawMergeTab(Rect r)
    {
        InventorySystem inv = LocalInventory();
        // Stale picks are dropped before the grid and slots are drawn, so slot indexes point at
        // current entries.
        PruneMergeSelection(inv);

        // Bloqueado logo depois de mandar uma junção, até _mergeBusyUntil
        bool busy = Time.unscaledTime < _mergeBusyUntil;
        float x = r.x;
        float y = r.y;
        float w = r.width;

        using (Enter(0))
            DrawSectionTitle(new Rect(x, y, w, 42f), Catedral.Lang.T("Junte 3 armas para melhorar sua raridade", "Merge 3 weapons to raise their rarity"), PixelArt.Icon(UiIcon.Merge));

        y += 56f;

        // A mochila fica sempre no rodapé; o que sobra acima vira o grid
        Rect bag = new Rect(x, r.yMax - BenchH, w, BenchH);
        // Max keeps the grid from going negative when the bag fills the tab.
        float gridMax = Mathf.Max(0f, bag.y - BenchPad - y);

        // Altura natural do grid, sem passar do espaço que sobra
        float gridH = Mathf.Min(gridMax, TilesHeight(inv, w, TileMode.Merge));

        int slot;
        // Centralizado no espaço que sobrou
        using (Enter(1))
            slot = DrawTiles(new Rect(x, y + (gridMax - gridH) / 2f, w, gridH), inv, TileMode.Merge, ref _mergeScroll);

        if (slot >= 0 && !busy)
            ToggleMerge(slot, inv.InventoryEntries[slot].itemID);

        // As três armas do trio. Clicar numa delas tira do trio.
        int chance = 0;
        int removeSlot = -1;

        using (Enter(2))
        {
            Ui.Inset(bag);

            // As 3 casas, com os "+" entre elas
            float slotY = bag.y + BenchPad;
            // The slots are 122 px apart, so three slots span 366 px.
            for (int i = 0; i < 3; i++)
            {
                Rect slotR = new Rect(bag.x + BenchPad + i * 122f, slotY, BenchSlot, BenchSlot);

                if (i > 0)
                    Ui.Label(new Rect(slotR.x - 26f, slotR.y, 26f, slotR.height), "+", Ui.H2, Ui.GoldLight, TextAnchor.MiddleCenter, true);

                if (i < _mergeSelected.Count)
                {
                    string id = _mergeSelected[i].Item2;

                    float hover;
                    if (Ui.RowButton(slotR, out hover) && !busy)
                        removeSlot = i;
                    Ui.WeaponSlot(slotR, id, Gnomes.World.ItemInfo.Name(id), true);
                    if (hover > 0.01f)
                        Ui.Solid(new Rect(slotR.x + 4f, slotR.y + 4f, slotR.width - 8f, slotR.height - 8f), new Color(1f, 0.9f, 0.6f, 0.12f * hover));

                    ItemDataSO data = Gnomes.World.ItemInfo.Get(id);
                    if (data != null)
                        chance += Gnomes.Net.ClientState.MergeChance(data.Rarity);
                }
                else
                    Ui.WeaponSlot(slotR, null, null, false);
            }
        }

        // ready is read before the removal below. That is why the merge button also checks
        // removeSlot < 0.
        bool ready = _mergeSelected.Count == 3;
        // The removal waits until after the loop so indexes stay valid while the slots are drawn.
        if (removeSlot >= 0)
            _mergeSelected.RemoveAt(removeSlot);

        Rect mergeBtn = new Rect(bag.xMax - BenchPad - MergeButtonW, bag.y + 34f, MergeButtonW, MergeButtonH);

        // O texto ocupa o espaço entre a terceira casa e o botão Juntar
        float avail = bag.x + BenchPad + 366f + 2f;
        Rect metaRect = new Rect(avail, bag.y, Mathf.Max(0f, mergeBtn.x - 16f - avail), BenchH);

        using (Enter(3))
        {
            if (!HasWeapon(inv))
                FitLabel(metaRect, NoWeapons, Ui.Body, Ui.Muted);
            else
            {
                // A chance de subir é a média das três
                string label = Catedral.Lang.T("Chance de subir:", "Upgrade chance:");
                float labelW = Ui.TextWidth(label, Ui.Body) + TileGap;
                Ui.Label(new Rect(metaRect.x, metaRect.y, labelW, metaRect.height), label, Ui.Body, Ui.Text, TextAnchor.MiddleLeft, true);
                // chance is the sum of the three rarity chances, and its average is rounded. For
                // example, 30 + 30 + 45 gives 105 / 3 = 35.
                string pct = ready ? PercentText(Mathf.RoundToInt(chance / 3f)) : "-";
                Ui.Label(new Rect(metaRect.x + labelW, metaRect.y, Mathf.Max(0f, metaRect.xMax - metaRect.x - labelW), metaRect.height), pct, Ui.H1, ready ? Ui.Good : Ui.Dim, TextAnchor.MiddleLeft, true);
            }
        }

        using (Enter(4))
        {
            if (Ui.Button(mergeBtn, Catedral.Lang.T("Juntar", "Merge"), ButtonKind.Gold, ready && removeSlot < 0 && !busy, PixelArt.Icon(UiIcon.Merge), -1, busy ? Catedral.Lang.T("Juntando...", "Merging...") : MergeNote))
            {
                SendMerge();

                // The selection is cleared and the tab blocked for 1 s, so the same trio is not
                // sent again.
                _mergeSelected.Clear();
                _mergeBusyUntil = Time.unscaledTime + 1f;
            }
        }
    }

    private int MergeIndexOf(int slot, string id)
    {
        for (int i = 0; i < _mergeSelected.Count; i++)
        {
            // Both slot and id must match, so a different item moved into the slot counts as a new
            // pick.
            if (_mergeSelected[i].Item1 == slot && _mergeSelected[i].Item2 == id)
                return i;
        }

        return -1;
    }

    /// <summary>Marca ou desmarca a arma do slot no trio; no máximo 3. Item1 = slot, Item2 = itemID.</summary>
    private void ToggleMerge(int slot, string id)
    {
        int i = MergeIndexOf(slot, id);
        if (i >= 0)
        {
            _mergeSelected.RemoveAt(i);
            return;
        }

        // A fourth pick is ignored while three are chosen.
        if (_mergeSelected.Count < 3)
            _mergeSelected.Add((slot, id));
    }

    private void PruneMergeSelection(InventorySystem inv)
    {
        // The loop walks backwards so RemoveAt does not skip the next entry.
        for (int i = _mergeSelected.Count - 1; i >= 0; i--)
        {
            int slot = _mergeSelected[i].Item1;
            bool stillThere = Gnomes.Server.GnomeWorker.IsNormalSlot(inv, slot) &&
                               !inv.InventoryEntries[slot].IsEmpty && inv.InventoryEntries[slot].itemID == _mergeSelected[i].Item2;
            if (!stillThere)
                _mergeSelected.RemoveAt(i);
        }
    }

    private void SendMerge()
    {
        int count = _mergeSelected.Count;
        // Nothing is sent unless exactly three are picked and the client is connected.
        if (count != 3 || !NetworkClient.active)
            return;

        int[] slots = new int[count];
        string[] ids = new string[count];
        int[] amounts = new int[count];
        for (int i = 0; i < count; i++)
        {
            slots[i] = _mergeSelected[i].Item1;
            ids[i] = _mergeSelected[i].Item2;
            // One unit is sent from each slot.
            amounts[i] = 1;
        }

        GnomeNet.SendToServer(new ShopActionMsg { Action = ShopAction.MergeWeapons, Slots = slots, ItemIds = ids, Counts = amounts });
    }

    private void OpenPopup(Popup popup, GnomeKind kind = GnomeKind.Collector)
    {
        // ClosePopup first so the backpack NetId from the previous popup is cleared.
        ClosePopup();

        _popup = popup;
        _popupKind = kind;
        _tileScroll = 0f;

        _sellSelected.Clear();
        _bagSelected.Clear();
        _bagVersion = -1;
    }

    private void ClosePopup()
    {
        _backpackNetId = 0;
        _popup = Popup.None;
    }

    /// <summary>
    /// Se o gnomo do popup ainda existe; na mochila, também se ainda é o mesmo gnomo que a abriu.
    /// </summary>
    private bool PopupReady()
    {
        return _popup switch
        {
            Popup.Sell or Popup.Evolution => ClientState.TryGetGnome(_popupKind, out _),
            Popup.Backpack => ClientState.TryGetGnome(_popupKind, out GnomeStateMsg gnome) && gnome.NetId == _backpackNetId,
            _ => true
        };
    }

    /// <summary>Os textos da espécie do gnomo.</summary>
    private GnomeTexts TextsFor(GnomeKind kind) => kind switch
    {
        GnomeKind.Seller => _sellerTexts,
        GnomeKind.ChestRunner => _runnerTexts,
        _ => _collectorTexts
    };

    /// <summary>Onde o card do popup fica dentro do painel, com a altura que o conteúdo pede.</summary>
    private Rect PopupRect(Rect panel)
    {
        if (_popup == Popup.Evolution)
        {
            float natural = ClientState.TryGetGnome(_popupKind, out GnomeStateMsg g)
                ? GnomeSheet.EvolutionCardHeight(_popupKind, in g, TextsFor(_popupKind))
                : 0f;
            // A altura natural, sem passar do fim do painel
            float y = panel.y + 196f;
            return new Rect(panel.x + 64f, y, 580f, Mathf.Min(natural, panel.yMax - TileGap - y));
        }

        if (_popup == Popup.Backpack)
            return BackpackRect(panel);

        InventorySystem inv = LocalInventory();

        int columns = TileColumns(708f);
        int rows = TileRows(SlotCount(inv), columns);
        bool sell = _popup == Popup.Sell;
        float tile = sell ? 122f : TileSize;

        // Título e margem do card, mais as linhas de casas
        float height = 84f + rows * tile + (rows - 1) * TileGap + 26f;

        if (sell)
        {
            RefreshBag();
            height += BagHeight(708f) + 18f + SellFooterH;
        }
        else if (!HasWeapon(inv))
            // Espaço do aviso de "sem arma"
            height += 40f;

        // The card never grows taller than the panel minus 24 px.
        height = Mathf.Min(height, panel.height - 24f);

        return new Rect(panel.x + (panel.width - CardWidth) / 2f, panel.y + (panel.height - height) / 2f, CardWidth, height);
    }

    private void DrawPopup(Rect panel, Rect card)
    {
        switch (_popup)
        {
            case Popup.Evolution:
                // The evolution card closes the popup when it returns true.
                if (ClientState.TryGetGnome(_popupKind, out GnomeStateMsg gnome) && GnomeSheet.DrawEvolutionCard(card, _popupKind, in gnome, TextsFor(_popupKind)))
                    ClosePopup();
                break;
            case Popup.Equip:
                Ui.Solid(panel, new Color(0.02f, 0.03f, 0.05f, 0.6f));
                DrawEquipCard(card);
                break;
            case Popup.Sell:
                Ui.Solid(panel, new Color(0.02f, 0.03f, 0.05f, 0.6f));
                DrawSellCard(card);
                break;
            case Popup.Backpack:
                DrawBackpackCard(card);
                break;
        }

    }

    /// <summary>
    /// A janela, o título e o botão de fechar de um card da loja.
    /// Devolve true quando o card deve fechar.
    /// </summary>
    private static bool CardHeader(Rect card, string title)
    {
        Ui.Window(card);

        float left = card.x + CardPad;
        float width = card.width - CardPad * 2f;
        float top = card.y + CardPad;

        Rect closeBtn = new Rect(left + width - 50f, top, 50f, CardTitleH);
        bool close = Ui.Button(closeBtn, null, ButtonKind.Red, true, PixelArt.Icon(UiIcon.Close), -1, null, true);

        // The title starts 48 px in, leaving room for an icon at the left.
        Ui.Label(new Rect(left + 48f, top, Mathf.Max(0f, closeBtn.x - TileGap - left - 48f), CardTitleH), title, Ui.H2, Ui.Title, TextAnchor.MiddleLeft, true);

        return close;
    }

    private void DrawEquipCard(Rect card)
    {
        long key = LangKey((int)_popupKind);
        string kindName = GnomeNet.KindName(_popupKind);
        // The title is rebuilt only when the key from the gnome kind changes.
        string title = _equipTitle.Needs(key) ? _equipTitle.Set(key, Catedral.Lang.T("Dar arma para " + kindName, "Give a weapon to " + kindName)) : _equipTitle.Text;

        if (CardHeader(card, title))
        {
            ClosePopup();
            return;
        }

        Ui.Icon(new Rect(card.x + CardPad, card.y + CardPad + 4f, 36f, 36f), PixelArt.HatIcon(_popupKind, false), 1f);

        InventorySystem inv = LocalInventory();
        bool hasWeapon = HasWeapon(inv);

        // O grid cobre o resto do card; sem arma, o aviso fica embaixo dele
        float padX = card.x + CardPad;
        float gridW = card.width - CardPad * 2f;
        float top = card.y + CardPad + CardTitleH + 14f;
        float bottom = card.yMax - CardPad - (hasWeapon ? 0f : 40f);
        int clicked = DrawTiles(new Rect(padX, top, gridW, Mathf.Max(0f, bottom - top)), inv, TileMode.Equip, ref _tileScroll);

        if (!hasWeapon)
            Ui.Label(new Rect(padX, bottom + 4f, gridW, MinRowH), NoWeapons, Ui.Body, Ui.Muted, TextAnchor.MiddleCenter, true);

        // The inv null check comes after DrawTiles, which is given inv either way.
        if (clicked < 0 || inv == null)
            return;

        string itemId = inv.InventoryEntries[clicked].itemID;
        if (NetworkClient.active)
        {
            GnomeNet.SendToServer(new ShopActionMsg
            {
                Action = ShopAction.EquipWeaponSlot,
                Target = _popupKind,
                Slots = new[] { clicked },
                ItemIds = new[] { itemId },
                Counts = new[] { 1 }
            });
        }

        // The popup closes after a pick even when no message could be sent.
        ClosePopup();
    }
}
