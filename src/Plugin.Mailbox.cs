/*
 * Builds two sets of screens from state fields on the plugin: a sortable leaderboard table, and
 * the mailbox screens (merchant list, inbox, discard confirmation). Screens are not updated in
 * place. Handlers change fields such as _leaderMetric, _mailInbox or _mailDiscard and set
 * _nativeDirty, and the next build picks the screen from those fields. BuildMailbox is the router:
 * it checks a pending receipt, then a pending discard, then the inbox flag, and otherwise shows
 * the merchant list. Remote clients send requests and hold a token and expiry in fields such as
 * _mailQuoteToken and _mailClaimToken, which keep the mail buttons disabled while a request is
 * outstanding.
 */
using BepInEx;
using UnityEngine;
using UnityEngine.UI;
using System;
using System.Collections.Generic;
using System.Linq;
using NorroLor;

namespace BeltaRa
{
    public partial class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Sorts the rows and works out the column x positions. It then adds the header buttons,
        /// the grid lines and one row per entry in a scroll view, and restyles the headers last.
        /// Passing exactly one heading switches to commodity mode, which shows a single Selected
        /// column. metrics must line up index by index with headings.
        /// </summary>
        private void NativeLeaderboardTable(Transform parent, Rect rect, LeaderboardRow[] entries, string[] headings, LeaderMetric[] metrics, string scrollId)
        {
            Transform list = UI.AddContainer(parent, rect, false).transform;
            bool commodity = headings.Length == 1;
            entries = RankLeaderboard(entries, commodity);
            float width = rect.width - 17f;
            float rankWidth = 62f;
            // In commodity mode the name column takes what is left, so numeric always comes out
            // at 154.
            float nameWidth = commodity ? width - 102f - 114f : 145f;
            float fixedColumns = rankWidth + nameWidth;
            float favourite = commodity ? 0 : 194f;
            // In the full layout the name column is 145 and favourite is 194, so numeric = (width
            // - 401) / 4. For rect.width 817, width is 800 and numeric is 99.75. The slots are
            // then 88.75, 88.75, 114.75, 106.75 and 194. Their adjustments sum to zero, so the
            // columns still end exactly at width.
            float numeric = (width - fixedColumns - favourite) / (commodity ? 1f : 4f);
            float[] slots = commodity ? new[] { numeric } : new[] { numeric - 11f, numeric - 11f, numeric + 15f, numeric + 7f, favourite };
            // columns[i] is the left edge of slot i, a running sum that starts after the rank and
            // name columns. With the numbers above it is 207, 295.75, 384.5, 499.25 and 606, and
            // the favourite slot ends at 800.
            float[] columns = new float[slots.Length]; columns[0] = fixedColumns; for (int i = 1; i < columns.Length; i++) columns[i] = columns[i - 1] + slots[i - 1];
            Color gridLineColor = UI.NativeGridLine;
            // headers collects one restyle closure per header. They run only after every row is
            // built.
            List<Action> headers = new List<Action>(); Dictionary<LeaderboardRow, Transform> rowObjects = new Dictionary<LeaderboardRow, Transform>(); Dictionary<LeaderboardRow, Text> rankLabels = new Dictionary<LeaderboardRow, Text>();
            Action<Rect, string, LeaderMetric> heading = (box, text, metric) =>
            {
                // A newly chosen metric starts in its own direction, the active one flips; the
                // table is rebuilt through the dirty flag rather than updated in place.
                Action<bool, bool> restyle = NativeLeaderboardAction(list, box, text, () => { SelectLeaderboardMetric(metric); _nativeDirty = true; });
                // The closure reads _leaderMetric and _leaderSortDescending when it is invoked,
                // not when the header is created.
                headers.Add(() => restyle(_leaderMetric == metric, _leaderSortDescending));
            };
            heading(new Rect(4, 5, rankWidth - 6f, 32f), "Rank", LeaderMetric.Rank); heading(new Rect(rankWidth + 9f, 5, nameWidth - 14f, 32f), "Player", LeaderMetric.Player);
            // Slot i takes heading i. The Favourite header is inset by 5 on each side, and the
            // others get the slot width less 5.
            for (int i = 0; i < headings.Length; i++) { LeaderMetric metric = metrics[i]; heading(metric == LeaderMetric.Favourite ? new Rect(columns[i] + 5, 5, favourite - 10f, 32f) : new Rect(columns[i], 5, slots[i] - 5f, 32f), headings[i], metric); }
            // One horizontal line runs under the headers, with vertical dividers after the rank
            // column and after the name column.
            UI.AddFill(list, new Rect(3, 39, width - 6, 1), gridLineColor); UI.AddFill(list, new Rect(rankWidth, 4, 1, 37), gridLineColor); UI.AddFill(list, new Rect(fixedColumns, 4, 1, 37), gridLineColor);
            // The loop starts at 1 because columns[0] equals fixedColumns, and that divider has
            // already been drawn.
            for (int i = 1; i < headings.Length; i++) UI.AddFill(list, new Rect(columns[i], 4, 1, 37), gridLineColor);
            // Each row takes 35 units plus 4 of padding, but the content is never shorter than the
            // viewport. For 10 rows this is 354.
            float contentHeight = Mathf.Max(rect.height - 47f, entries.Length * 35f + 4f);
            Transform viewport = AddScroll(list, new Rect(4f, 41f, rect.width - 8f, rect.height - 47f), contentHeight, scrollId, true, ScrollStyle.Ranking);
            // The viewport sits 4 units to the right inside the list, so the lines inside it are
            // shifted by -4 to line up with the header dividers.
            UI.AddFill(viewport, new Rect(rankWidth - 4, 0, 1, contentHeight), gridLineColor); UI.AddFill(viewport, new Rect(fixedColumns - 4, 0, 1, contentHeight), gridLineColor);
            for (int i = 1; i < headings.Length; i++) UI.AddFill(viewport, new Rect(columns[i] - 4, 0, 1, contentHeight), gridLineColor);
            // Separators are drawn across the whole content height, including empty space below
            // the last row.
            for (float y = 36f; y < contentHeight; y += 35f) UI.AddFill(viewport, new Rect(0, y, width - 7, 1), gridLineColor);
            // totals holds each column's total over all rows. It is passed to LeaderValue together
            // with _leaderPercent.
            long[] totals = commodity ? new[] { entries.Sum(e => e.Selected) } : new[] { entries.Sum(e => e.Coins), entries.Sum(e => e.Items), entries.Sum(e => e.Trades), entries.Sum(e => e.Upgrades) };
            for (int loop = 0; loop < entries.Length; loop++)
            {
                LeaderboardRow entry = entries[loop];
                // Rows sit at 2 + 35·index with height 33, so row 0 spans 2 to 35. The separator
                // at 36 falls in the gap before row 1 starts at 37.
                Transform row = UI.AddContainer(viewport, new Rect(1, 2 + (loop * 35f), width - 4f, 33f), false).transform;
                UI.AddFill(row, new Rect(0, 0, width - 4f, 33f), UI.NativeWithAlpha(UI.NativeRowColor, 0.26f));
                // Dictionary.Add throws on a duplicate key, so entries must not contain the same
                // row twice.
                rowObjects.Add(entry, row);
                rankLabels.Add(entry, UI.AddText(row, new Rect(7, 0, rankWidth - 11f, 33f), LeaderRank(loop, entries.Length), 16, false, Color.white, TextAnchor.MiddleCenter));
                UI.AddText(row, new Rect(rankWidth + 6f, 0, nameWidth - 14f, 33f), entry.Name, 16, false, null, TextAnchor.MiddleLeft);
                long[] values = commodity ? new[] { entry.Selected } : new[] { entry.Coins, entry.Items, entry.Trades, entry.Upgrades };
                for (int i = 0; i < values.Length; i++)
                    UI.AddText(row, new Rect(columns[i] - 4, 0, slots[i] - 5f, 33f), LeaderValue(values[i], totals[i], _leaderPercent), 16, false, Color.white, TextAnchor.MiddleRight);
                if (!commodity)
                {
                    // The favourite text starts 25 units further right only when AddIcon returned
                    // an icon. Otherwise it starts at the icon position.
                    float iconX = columns[4] + 4f; int iconWidth = UI.AddIcon(row, new Rect(iconX, 6, 21, 21), FavouriteIcon(entry.Favourite)) != null ? 25 : 0;
                    UI.AddText(row, new Rect(iconX + iconWidth, 0, favourite - 17f - iconWidth, 33f), entry.Favourite, 15, false, Color.white, TextAnchor.MiddleLeft);
                }
            }
            // Applying the styles last makes the headers show the current metric and sort
            // direction.
            headers.ForEach(update => update());
        }
        /// <summary>
        /// The rank shown is the row's position in the current sort. Only for Rank descending does
        /// it count down: with 5 rows, index 0 shows 5, which matches the reversed order from
        /// RankLeaderboard.
        /// </summary>
        private string LeaderRank(int index, int count) => (_leaderMetric == LeaderMetric.Rank && _leaderSortDescending ? count - index : index + 1).ToString();
        private LeaderboardRow[] RankLeaderboard(LeaderboardRow[] entries, bool commodity)
        {
            // Rank orders by Coins, or by Selected in commodity mode, from highest to lowest, with
            // ties broken by name ignoring case. The descending flag reverses the whole sequence,
            // tie order included.
            if (_leaderMetric == LeaderMetric.Rank) { IOrderedEnumerable<LeaderboardRow> ranked = entries.OrderByDescending(row => commodity ? row.Selected : row.Coins).ThenBy(row => row.Name, StringComparer.OrdinalIgnoreCase); return (_leaderSortDescending ? ranked.Reverse() : ranked).ToArray(); }
            // Other metrics sort ascending on their key, and Bounties reads the Trades field. Any
            // metric not named here falls back to Coins.
            IOrderedEnumerable<LeaderboardRow> sorted = _leaderMetric == LeaderMetric.Favourite ? entries.OrderBy(row => row.Favourite, StringComparer.OrdinalIgnoreCase) : _leaderMetric == LeaderMetric.Player ? entries.OrderBy(row => row.Name, StringComparer.OrdinalIgnoreCase) : entries.OrderBy(row => _leaderMetric == LeaderMetric.Items ? row.Items : _leaderMetric == LeaderMetric.Bounties ? row.Trades : _leaderMetric == LeaderMetric.Upgrades ? row.Upgrades : _leaderMetric == LeaderMetric.Commodity ? row.Selected : row.Coins);
            return (_leaderSortDescending ? sorted.Reverse() : sorted).ToArray();
        }
        /// <summary>
        /// Builds one header as a button on a hit-area image, with a label and a sort triangle. The
        /// button is disabled while the gallery is active. The returned closure restyles the header
        /// later without rebuilding it.
        /// </summary>
        private System.Action<bool, bool> NativeLeaderboardAction(Transform parent, Rect rect, string label, System.Action handler)
        {
            GameObject button = UI.AddContainer(parent, rect, false); Image image = button.AddComponent<Image>(); image.color = UI.NativeHitArea;
            Button control = button.AddComponent<Button>(); control.targetGraphic = image; control.interactable = !GalleryActive; control.onClick.AddListener(() => handler());
            Text text = UI.AddText(button.transform, new Rect(0, 0, rect.width - 14f, rect.height), label, 16, false, Color.white, TextAnchor.MiddleCenter);
            // The label is capped at rect.width - 14, and the label plus 12 units for the gap and
            // triangle are centred together. For width 100 and preferred width 40, textWidth is 42
            // and x is (100 - 42 - 12) / 2 = 23, so the triangle sits at 69.
            float textWidth = Mathf.Min(rect.width - 14f, text.preferredWidth + 2f), x = (rect.width - textWidth - 12f) / 2;
            UI.SetRect(text.gameObject, new Rect(x, 0, textWidth, rect.height));
            // raycastTarget is off so that clicks on the triangle still reach the button.
            NativeSortTriangle sortArrow = UI.AddContainer(button.transform, new Rect(x + textWidth + 4f, (rect.height - 6f) / 2f, 8f, 6f), false).AddComponent<NativeSortTriangle>(); sortArrow.raycastTarget = false;
            // SetVerticesDirty makes the triangle rebuild its mesh after its direction flag
            // changes.
            return (selected, ascending) => { Color color = selected ? UI.NativeHeadingColor : Color.white; text.color = color; sortArrow.color = color; sortArrow.Ascending = ascending; sortArrow.SetVerticesDirty(); };
        }

        /// <summary>
        /// Mail actions are allowed only when no claim or discard request is in flight and no
        /// recovery is pending or blocked.
        /// </summary>
        private bool MailActionsAvailable => _mailClaimToken == 0 && _mailRecovery == null && !_mailRecoveryBlocked;
        private bool MailMode => _navigation.Page == MenuPage.PostalTrade && !GalleryActive;
        private bool MenuMailMode => MailMode || GalleryPostal;

        /// <summary>
        /// The gallery uses a fixed 75. The postal trade page uses the fee from the quote, and any
        /// other page charges nothing.
        /// </summary>
        private int Postage => GalleryPostal ? 75 : MailMode ? _mailFee : 0;
        /// <summary>
        /// The "0.##" format drops trailing zeros, so 4 shows as "4" and 3.5 as "3.5".
        /// </summary>
        private string PostageLabel => "Postage (" + (GalleryPostal ? 7.5f : _mailKm).ToString("0.##") + " km)";
        /// <summary>
        /// &amp;&amp; binds tighter than ||. Outside mail mode this is always true. Inside it,
        /// postage must be positive and either restrictions are removed or the coins cover it, so a
        /// zero fee blocks payment.
        /// </summary>
        private bool CanPayPostage => !MenuMailMode || Postage > 0 && (MenuRestrictionsRemoved || MenuInventoryAmount("Coins") >= Postage);

        /// <summary>
        /// Static entry point. It does nothing without an instance. First() throws if
        /// EconomyState.Types is empty, so at least one type is required. It also resets the
        /// message, the quote token and the inbox flag, so the mailbox always opens on the merchant
        /// list.
        /// </summary>
        internal static void OpenMailbox(Transform anchor)
        {
            if (Instance == null) return;
            Instance.ShowInfo(EconomyState.Types.First(), false, anchor);
            Instance._navigation.Open(MenuPage.Mailbox);
            Instance._mailMessage = null;
            Instance._mailQuoteToken = 0;
            Instance._nativeDirty = true;
            Instance._mailInbox = false;
        }

        private void BuildMailbox(Transform root)
        {
            // Gallery index 21 shows a sample receipt with a no-op dismiss.
            if (GalleryActive && _galleryIndex == 21) { NativeAccountingConfirmation(root, "Mail Received", _galleryMail.ToDictionary(item => item.Prefab, item => (long)item.Amount), null, () => { }, true, false, true); return; }
            if (!GalleryActive && _mailReceipt.Count > 0) { NativeAccountingConfirmation(root, "Mail Received", _mailReceipt, null, DismissMailReceipt, true, false, true); return; }
            if (!GalleryActive && _mailDiscard != null) { BuildDiscardConfirmation(root); return; }
            if (GalleryActive ? _galleryIndex == 17 : _mailInbox) { BuildMailInbox(root); return; }
            string[] merchants = MenuState == null ? Array.Empty<string>() : EconomyState.Types.Where(kind => CanTradeRemotely(kind)).ToArray();
            // The layout is 152 above the list, 43 per merchant row (at least one, for the
            // placeholder text) and 19 below. With 3 merchants that is 300, or 336 with a message
            // line.
            float height = 152f + Math.Max(1, merchants.Length) * 43f + 19f;
            if (!GalleryActive && !string.IsNullOrEmpty(_mailMessage)) height += 36f;
            Transform window = AddModal(root, "Mail Box", new Rect(235, 0, 390, height));
            AddButton(window, new Rect(347, 12, 31, 31), "X", CloseInfo, true, true, UI.ButtonKind.Normal);
            // A quote, cart or claim in flight disables Open Mail and every merchant button.
            bool mailIdle = _mailQuoteToken == 0 && _mailCartToken == 0 && _mailClaimToken == 0;
            AddPrimaryButton(window, new Rect(25, 69, 340, 37), "Open Mail", () => { _mailInbox = true; _nativeDirty = true; }, (GalleryActive ? _galleryMail.Length > 0 : ReadyMail > 0) && mailIdle, false);
            UI.AddText(window, new Rect(25, 119, 340, 28), "Merchants", 20, true, UI.NativeHeadingColor, TextAnchor.MiddleCenter);
            int loop = 0;
            foreach (string merchant in merchants)
            {
                string selected = merchant;
                AddButton(window, new Rect(25f, 152f + loop++ * 43f, 340f, 37f), selected, () => SelectMailMerchant(selected), mailIdle);
            }
            if (merchants.Length == 0) UI.AddText(window, new Rect(25, 152, 340, 37), MenuState == null ? "Loading merchants..." : "No merchants have unlocked Mail Orders.", 14, false, UI.NativeSecondaryText, TextAnchor.MiddleCenter);
            // Math.Max(1, loop) keeps the message below the placeholder line when there are no
            // merchants.
            if (!GalleryActive && !string.IsNullOrEmpty(_mailMessage))
                UI.AddText(window, new Rect(12f, 152f + Math.Max(1, loop) * 43f, 366, 34), _mailMessage, 14, false, UI.NativeSecondaryText, TextAnchor.MiddleCenter);
        }

        private void SelectMailMerchant(string merchant)
        {
            // A remote client cannot quote postage itself, so it asks for a quote and records a
            // token and a deadline. While the token is non-zero, mailIdle stays false.
            if (RemoteClient)
            {
                if (!NetworkReady || WorldUid == 0) { _mailMessage = "World economy is still loading; retrying."; _nativeDirty = true; return; }
                _mailMessage = "Opening merchant...";
                SendMerchantRequest(Request.MailQuote, merchant, "", 0, null);
                _mailQuoteToken = _requestSequence;
                _mailQuoteExpires = Time.unscaledTime + MailResponseTimeout;
                _nativeDirty = true;
                return;
            }
            // Locally, the quote needs the player's position to work out the distance.
            if (Player.m_localPlayer == null) { _mailMessage = "Economy: waiting for player character initialization."; _nativeDirty = true; return; }
            // QuotePostage returns null on success and an error text otherwise. On an error the
            // player stays on the merchant list with that text shown.
            string quoteError = QuotePostage(merchant, Player.m_localPlayer.transform.position, out float km, out int fee, RestrictionsRemoved);
            if (quoteError != null) { _mailMessage = quoteError; _nativeDirty = true; return; }
            EnterMailMerchant(merchant, km, fee);
        }

        /// <summary>
        /// Opens the merchant's trade page in postal mode. Postage and PostageLabel read the stored
        /// fee and distance.
        /// </summary>
        private void EnterMailMerchant(string merchant, float km, int fee)
        {
            Transform anchor = _interactionAnchor;
            ShowInfo(merchant, false, anchor);
            _navigation.Open(MenuPage.PostalTrade);
            _mailFee = fee;
            _mailKm = km;
            _nativeDirty = true;
        }

        private void BuildMailInbox(Transform root)
        {
            // The gallery keeps its own sample stock and selection set, separate from the real
            // mail.
            MailItem[] stock = GalleryActive ? _galleryMail : VisibleMail(); HashSet<string> selection = GalleryActive ? _galleryMailSelected : _mailSelected;
            MailItem[] available = stock.Where(item => Compatibility.Registered(item.Prefab)).ToArray();
            // Removes prefabs from the selection that are gone or unregistered, so Collect and
            // Discard only ever see available items.
            selection.IntersectWith(available.Select(item => item.Prefab));
            // allSelected is false when nothing is available, so the button then reads "Select
            // All".
            bool allSelected = available.Length > 0 && available.All(item => selection.Contains(item.Prefab));
            bool idle = MailActionsAvailable; Transform window = AddModal(root, "Mail", new Rect(110, 0, 640, 530), true);
            UI.AddDivider(window, 22f, 53f, 596f);
            AddButton(window, new Rect(420f, 15f, 135f, 32f), allSelected ? "Deselect All" : "Select All", () => { selection.Clear(); if (!allSelected) selection.UnionWith(available.Select(item => item.Prefab)); }, idle && available.Length > 0);
            // Snapshots the selected items into _mailDiscard. BuildMailbox then shows the discard
            // confirmation instead of the inbox.
            AddButton(window, new Rect(279f, 15f, 135f, 32f), "Discard", () => { _mailDiscard = available.Where(item => selection.Contains(item.Prefab)).ToArray(); }, idle && available.Any(item => selection.Contains(item.Prefab)));
            NativeResetButton(window, new Rect(561f, 15f, 32f, 32f), RefreshMail);
            AddButton(window, new Rect(599, 15, 31, 32), "X", CloseInfo, true, true, UI.ButtonKind.Normal);
            // Message priority is: blocked recovery, then pending discard, then pending
            // collection, then the last mail message. The gallery shows none.
            string message = GalleryActive ? null : _mailRecoveryBlocked ? "Interrupted collection. Contact the server admin." : _mailDiscardPending ? "Discard pending..." : _mailRecovery != null || _mailClaimToken != 0 ? "Collection pending..." : _mailMessage;
            // The list is 386 tall with no message, or 352 when a message line needs room above
            // the Collect button.
            float actionsY = 463f, listHeight = actionsY - 65f - (string.IsNullOrEmpty(message) ? 12f : 46f);
            Transform rows = AddScroll(window, new Rect(20, 65, 600, listHeight), Math.Max(listHeight, stock.Length * 42f), "mail_inbox");
            float rowWidth = 591f;
            for (int loop = 0; loop < stock.Length; loop++)
            {
                MailItem item = stock[loop];
                bool registered = Compatibility.Registered(item.Prefab);
                bool selected = selection.Contains(item.Prefab);
                // Unregistered items are still listed and marked "(Unavailable)", but their toggle
                // is disabled.
                Transform row = AddItemRow(rows, new Rect(0, loop * 42, rowWidth, 38), item.Prefab, ItemLabel(item.Prefab) + (registered ? "" : " (Unavailable)"), item.Amount.ToString(), false, 7, 41, false); Image image = row.GetComponent<Image>(); image.raycastTarget = true;
                Rect boxRect = new Rect(rowWidth - 30, 8.5f, 21, 21);
                // Two discs are stacked. The inactive one always shows, and the active one is the
                // toggle's graphic, visible only when the toggle is on.
                UI.NativeTierDisc(row, boxRect, UI.NativeInactiveTierColor, false);
                Graphic checkedBox = UI.NativeTierDisc(row, boxRect, UI.NativeActiveTierColor, true);
                // SetIsOnWithoutNotify sets the starting state without firing the listener.
                // Navigation is off so that keyboard or gamepad movement does not step through the
                // rows.
                Toggle control = row.gameObject.AddComponent<Toggle>(); control.targetGraphic = image; control.transition = Selectable.Transition.None; control.toggleTransition = Toggle.ToggleTransition.None; control.graphic = checkedBox; control.SetIsOnWithoutNotify(selected); control.interactable = idle && registered && !GalleryActive; UnityEngine.UI.Navigation rowNavigation = control.navigation; rowNavigation.mode = UnityEngine.UI.Navigation.Mode.None; control.navigation = rowNavigation;
                control.onValueChanged.AddListener(value => { if (value) selection.Add(item.Prefab); else selection.Remove(item.Prefab); _nativeDirty = true; });
            }
            if (stock.Length == 0) UI.AddText(rows, new Rect(0, 0, rowWidth, 40), "No arrived items.", 17, false, UI.NativeSecondaryText, TextAnchor.MiddleCenter);
            if (!string.IsNullOrEmpty(message)) UI.AddText(window, new Rect(20f, actionsY - 39f, 600f, 32), message, 14, false, UI.NativeSecondaryText, TextAnchor.MiddleCenter);
            AddPrimaryButton(window, new Rect(20, actionsY, 600, 40), "Collect", CollectSelected, idle && available.Any(item => selection.Contains(item.Prefab)), false);
        }

        /// <summary>
        /// On a remote client, asks for a sync at the current revision and pushes the next
        /// automatic sync back by one interval. The mailbox is redrawn either way.
        /// </summary>
        private void RefreshMail()
        {
            if (RemoteClient && NetworkReady) { SendMerchantRequest(Request.Sync, "", "", _clientRevision, null); _nextNetworkSync = Time.unscaledTime + SyncCheckSeconds; }
            _nativeDirty = true;
        }

        private void BuildDiscardConfirmation(Transform root)
        {
            // The list shows 40 per item, clamped between 40 and 280. Three items give 120 and a
            // window of 300, while 10 items are clamped to 280 and scroll.
            MailItem[] removals = _mailDiscard; float listHeight = Mathf.Clamp(removals.Length * 40, 40f, 280f), height = 180f + listHeight;
            Transform window = AddModal(root, "Discard Mail", new Rect(190, 0, 480, height));
            Transform rows = AddScroll(window, new Rect(20, 65, 440, listHeight), Math.Max(listHeight, removals.Length * 40f), "mail_discard");
            for (int loop = 0; loop < removals.Length; loop++) AddItemRow(rows, new Rect(0, loop * 40, 415, 36), removals[loop].Prefab, ItemLabel(removals[loop].Prefab), removals[loop].Amount.ToString(), false, 7, 9, false);
            UI.AddText(window, new Rect(20, 69 + listHeight, 440, 32), "These items will be permanently lost.", 16, false, UI.NativeSecondaryText, TextAnchor.MiddleCenter);
            // VisibleMail has one row per prefab (ReadyMailGroups), so the keys are unique.
            Dictionary<string, int> current = VisibleMail().ToDictionary(item => item.Prefab, item => item.Amount, StringComparer.Ordinal);
            // Confirm is enabled only if every snapshot item is still in the mailbox with exactly
            // the same amount, so a stale selection cannot be discarded. Cancel clears the
            // snapshot.
            NativeDialogActions(window, 480, height, () => _mailDiscard = null, DiscardMail, MailActionsAvailable && removals.Length > 0 && removals.All(item => current.TryGetValue(item.Prefab, out int owned) && owned == item.Amount), "Discard");
        }

        private void DiscardMail()
        {
            // Clearing _mailDiscard first closes the confirmation whichever path follows.
            MailItem[] removals = _mailDiscard; _mailDiscard = null;
            if (removals == null || removals.Length == 0 || !MailActionsAvailable || Player.m_localPlayer == null) return;
            string[] prefabs = removals.Select(item => item.Prefab).ToArray(); int[] amounts = removals.Select(item => item.Amount).ToArray();
            if (RemoteClient)
            {
                if (!NetworkReady) { _mailMessage = "Mailbox unavailable."; return; }
                // Prefabs are joined with "|" and amounts travel as a parallel array. The request
                // reuses the claim token and expiry, which makes MailActionsAvailable false until
                // it resolves, and the pending flag shows "Discard pending...".
                SendMerchantRequest(Request.MailDiscard, EconomyState.Types.First(), string.Join("|", prefabs), 0, amounts); _mailClaimToken = _requestSequence; _mailClaimExpires = Time.unscaledTime + MailResponseTimeout; _mailDiscardPending = true; _mailMessage = null;
                return;
            }
            // Locally, the player must be near a mailbox and TryDiscardMail must succeed. Only
            // then is the selection cleared.
            if (MailLocations.NearMailbox(Player.m_localPlayer.transform.position, out _) && TryDiscardMail(Player.m_localPlayer.GetPlayerID(), prefabs, amounts)) { _mailSelected.Clear(); _mailMessage = null; }
            else _mailMessage = "Mail changed or collection is pending. Review the mailbox.";
        }
    }
}
