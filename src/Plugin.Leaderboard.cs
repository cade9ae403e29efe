/*
 * Builds the leaderboard page of the merchant menu from Unity UI parts: a panel with Overview and
 * Commodities tabs, a percent/quantity toggle, and then either a per-player overview table with
 * four summary cards or a filterable commodity list beside a per-player amount table. Leaderboard
 * entries from MenuState are copied, grouped by player id and summed into LeaderboardRow values
 * that NativeLeaderboardTable draws. The tab, toggle and option handlers set the shared _leader*
 * fields that the builders read. The commodity option handler also rebuilds the right-hand table
 * in place. OpenLeaderboard resets menu state, marks the page dirty and, on a remote client, asks
 * for a sync.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using BepInEx;
using BepInEx.Configuration;
using Jotunn.Utils;
using HarmonyLib;
using SoftReferenceableAssets;
using UnityEngine;
using UnityEngine.EventSystems;
using System.Collections.Concurrent;
using NorroLor;
using UI = NorroLor.UI;
using Image = UnityEngine.UI.Image;
using Outline = UnityEngine.UI.Outline;
using Button = UnityEngine.UI.Button;
using InputField = UnityEngine.UI.InputField;
using ScrollRect = UnityEngine.UI.ScrollRect;
using GridLayoutGroup = UnityEngine.UI.GridLayoutGroup;
using LayoutRebuilder = UnityEngine.UI.LayoutRebuilder;
using Selectable = UnityEngine.UI.Selectable;
using SpriteState = UnityEngine.UI.SpriteState;
using Text = UnityEngine.UI.Text;
using Thread = System.Threading.Thread;

namespace BeltaRa;

	public partial class Plugin : BaseUnityPlugin
	{ 
		/// <summary>
		/// Restyles the button from AddButton with the game's tab sprites, which are found by name
		/// among every loaded sprite. If the button has no Image graphic, or the normal or selected
		/// sprite is missing, the button keeps AddButton's look. A selected tab shows its selected
		/// sprite even when highlighted. A missing hover sprite falls back to the normal one, and a
		/// missing disabled sprite does too.
		/// </summary>
		private Button NativeHammerTab(Transform parent, Rect rect, string label, Action action, bool selected)
		{
			Button tab = AddButton(parent, rect, label, action, true, true);
			if (tab == null || tab.targetGraphic is not Image image) return tab;
			// FindObjectsOfTypeAll is called once per tab and its result is shared by the four
			// lookups below.
			Sprite[] sprites = Resources.FindObjectsOfTypeAll<Sprite>();
			Sprite FindTabSprite(string name)
			{
				return Array.Find(sprites, sprite => sprite != null && sprite.name == name);
			}
			Sprite normal = FindTabSprite("button_tab");
			Sprite hammerSelected = FindTabSprite("button_tab_selected");
			Sprite hover = FindTabSprite("button_tab_hover");
			Sprite disabled = FindTabSprite("button_tab_disabled");
			if (normal == null || hammerSelected == null) return tab;
			image.sprite = selected ? hammerSelected : normal;
			image.type = Image.Type.Sliced;
			image.color = Color.white;
			tab.transition = Selectable.Transition.SpriteSwap;
			SpriteState spriteState = tab.spriteState;
			spriteState.highlightedSprite = selected ? hammerSelected : (hover ?? normal);
			spriteState.pressedSprite = hammerSelected;
			spriteState.disabledSprite = disabled ?? normal;
			tab.spriteState = spriteState;
			return tab;
		}
		/// <summary>
		/// In quantity mode the value is formatted with group separators. In percent mode, 25 of
		/// 200 gives "12.5%" and 1 of 3 gives "33.3%". A total of zero or less gives "0%" instead
		/// of dividing.
		/// </summary>
		private static string LeaderValue(long value, long total, bool percent)
		{
			if (!percent) return value.ToString("N0");
			return total > 0 ? (100d * value / total).ToString("0.#") + "%" : "0%";
		}
		/// <summary>
		/// Maps a merchant name to an icon name. Any other name gives null.
		/// </summary>
		private static string FavouriteIcon(string merchant)
		{
			return merchant switch
			{
				"Woodland" => "Raspberry",
				"Agricultural" => "Carrot",
				"Industrial" => "Hammer",
				"Mountaineer" => "Crystal",
				"Beastmaster" => "TrophyBoar",
				_ => null
			};
		}
		/// <summary>
		/// The panel is 573 high in commodity mode, where the list and table fill it. In overview
		/// mode it is 500 high, leaving room for the summary cards placed on root at y 585. Both
		/// tabs reset the sort to descending on their default metric.
		/// </summary>
		private void BuildNativeRanking(Transform root)
		{
			GameObject board = UI.AddMainPanel(root, new Rect(18f, 78f, 824f, _leaderCommodities ? 573 : 500));
			Transform parent = board.transform;
			Button overview = NativeHammerTab(parent, new Rect(9f, 6f, 177f, 40f), "Overview", () =>
			{
				_leaderCommodities = false;
				_leaderMetric = LeaderMetric.Coins;
				_leaderSortDescending = true;
			}, !_leaderCommodities);
			Button commodities = NativeHammerTab(parent, new Rect(193f, 6f, 186f, 40f), "Commodities", () =>
			{
				_leaderCommodities = true;
				_leaderMetric = LeaderMetric.Commodity;
				_leaderSortDescending = true;
			}, _leaderCommodities);
			// The selected tab's labels take the heading colour so the active tab stands out.
			Button selectedTab = _leaderCommodities ? commodities : overview;
			if (selectedTab != null)
				foreach (Text text in selectedTab.GetComponentsInChildren<Text>(true))
					text.color = UI.NativeHeadingColor;
			// The toggle shows the mode it switches to: "#" while percentages are on screen, "%"
			// while quantities are.
			UI.NativeHoverLabel(AddButton(parent, new Rect(751f, 6f, 64f, 38f), _leaderPercent ? "#" : "%", () => _leaderPercent = !_leaderPercent), new Rect(751f, 6f, 64f, 38f), "Toggle view between percentage and quantity");
			UI.AddDivider(parent, 9f, 46f, 806f);
			if (_leaderCommodities)
			{
				BuildNativeCommodityRanking(parent);
				return;
			}
			// ToArray snapshots the entries so grouping and totals all see one consistent list.
			MerchantLeaderboardEntry[] entries = MenuState.LeaderEntries.ToArray();
			BuildNativeOverviewRanking(root, parent, entries);
		}
		/// <summary>
		/// Uses the first non-empty name among the player's entries, falling back to the numeric
		/// player id as text.
		/// </summary>
		private static string LeaderPlayerName(IGrouping<long, MerchantLeaderboardEntry> group)
		{
			return group.Select(entry => entry.PlayerName).FirstOrDefault(name => !string.IsNullOrEmpty(name)) ?? group.Key.ToString();
		}
		private void BuildNativeOverviewRanking(Transform root, Transform board, MerchantLeaderboardEntry[] entries)
		{
			// Each row sums one player's entries across merchants. The Trades sum is shown under
			// the "Bounties" header and sorted by LeaderMetric.Bounties.
			LeaderboardRow[] rows = entries.GroupBy(e => e.Player).Select(group => new LeaderboardRow
			{
				Name = LeaderPlayerName(group),
				Coins = group.Sum(e => e.CoinsEarned),
				Items = group.Sum(e => e.TradedItems),
				Trades = group.Sum(e => e.Trades),
				Upgrades = group.Sum(e => e.UpgradesStarted),
				Favourite = FavouriteMerchant(group)
			}).ToArray();
			NativeLeaderboardTable(board, new Rect(8f, 56f, 808f, 436f), rows, new[] { "Coins", "Items", "Bounties", "Upgrades", "Favourite Merchant" }, new[] { LeaderMetric.Coins, LeaderMetric.Items, LeaderMetric.Bounties, LeaderMetric.Upgrades, LeaderMetric.Favourite }, "overview");
			string[] cards = { "Coins", "Bounties", "Items", "Players" };
			string[] icons = { "Coins", "", "Wood", "HelmetPointyHat" };
			// The Players total is the number of grouped rows, that is, distinct player ids.
			long[] totals = { rows.Sum(r => r.Coins), rows.Sum(r => r.Trades), rows.Sum(r => r.Items), rows.Length };
			for (int i = 0; i < cards.Length; i++)
			{
				// Cards sit 209 apart on root, below the board, at x 18, 227, 436 and 645.
				Transform card = UI.AddContainer(root, new Rect(18f + i * 209f, 585f, 197f, 66f), true).transform;
				// The Bounties card (index 1) uses the journal sprite instead of a named icon.
				// Text starts at x 52 when an icon was created and at 12 when it was not.
				float x = i == 1 ? NativeTextJournalIcon(card, new Rect(11f, 14f, 36f, 36f)) != null ? 52f : 12f : UI.AddIcon(card, new Rect(11f, 14f, 36f, 36f), icons[i]) != null ? 52f : 12f;
				UI.AddText(card, new Rect(x, 7f, 184f - x, 20f), cards[i], 14, false, Color.white, TextAnchor.MiddleLeft);
				UI.AddText(card, new Rect(x, 29f, 184f - x, 26f), totals[i].ToString("N0"), 18, false, Color.white, TextAnchor.MiddleLeft);
			}
		}
		/// <summary>
		/// Returns null when the texts_icon sprite cannot be found. Otherwise it uses the
		/// high-contrast copy in white, or the original sprite tinted with NativeRavenTint.
		/// </summary>
		private static Image NativeTextJournalIcon(Transform parent, Rect rect)
		{
			Sprite source = UI.NativeSprite("texts_icon", ref _journalSprite);
			if (source == null) return null;
			Sprite contrast = NativeContrastRaven(source);
			Image icon = UI.AddSprite(parent, rect, contrast != null ? contrast : source);
			icon.color = contrast != null ? Color.white : UI.NativeRavenTint;
			return icon;
		}
		/// <summary>
		/// The recolour is tried once. The result is cached even when it is null, so a failure is
		/// not retried on later builds.
		/// </summary>
		private static Sprite NativeContrastRaven(Sprite source)
		{
			if (_nativeRavenContrastAttempted) return _nativeRavenContrast;
			_nativeRavenContrastAttempted = true;
			_nativeRavenContrast = UI.RecolourSprite(source, "Economy_RavenContrast", pixels =>
			{
				// The grey range is measured only over mostly opaque pixels (alpha 0.75 or more),
				// so faint edges do not widen it.
				float low = 1f;
				float high = 0f;
				foreach (Color pixel in pixels)
				{
					if (pixel.a < 0.75f) continue;
					float grayscale = pixel.grayscale;
					low = Mathf.Min(low, grayscale);
					high = Mathf.Max(high, grayscale);
				}
				// A nearly flat image (range under 0.01) is rejected, which avoids dividing by a
				// near-zero range below.
				if (high - low < 0.01f) return false;
				for (int index = 0; index < pixels.Length; index++)
				{
					Color pixel = pixels[index];
					// Each pixel's grey is stretched to 0..1, curved by a power of 1.25, and
					// mapped to 0.055..0.62 with a slight blue bias. For example, 0.5 becomes 0.42
					// and then shade 0.29, giving the colour (0.27, 0.28, 0.29). Alpha is kept.
					float normalised = Mathf.Clamp01((pixel.grayscale - low) / (high - low));
					float shade = Mathf.Lerp(0.055f, 0.62f, Mathf.Pow(normalised, 1.25f));
					pixels[index] = new Color(shade * 0.91f, shade * 0.95f, shade, pixel.a);
				}
				return true;
			}, "Could not enhance leaderboard raven contrast; using native artwork: {0}");
			return _nativeRavenContrast;
		}
		/// <summary>
		/// Skips entries with no merchant. The merchant with the most trades wins, then the one
		/// with the most traded items, then the name that sorts first by ordinal comparison.
		/// Returns "-" when no merchant remains.
		/// </summary>
		private static string FavouriteMerchant(IEnumerable<MerchantLeaderboardEntry> entries)
		{
			IGrouping<string, MerchantLeaderboardEntry> merchant = entries
				.Where(entry => !string.IsNullOrEmpty(entry.Merchant))
				.GroupBy(entry => entry.Merchant)
				.OrderByDescending(group => group.Sum(entry => entry.Trades))
				.ThenByDescending(group => group.Sum(entry => entry.TradedItems))
				.ThenBy(group => group.Key, StringComparer.Ordinal)
				.FirstOrDefault();
			return merchant?.Key ?? "-";
		}
		/// <summary>
		/// Does nothing without Instance. Before opening the page it closes the gallery, cancels
		/// the cart and clears the merchant.
		/// </summary>
		internal static void OpenLeaderboard(Transform anchor = null)
		{
			if (Instance == null) return;
			if (Instance.GalleryActive) Instance.CloseGallery();
			Instance.CancelCart();
			Instance._interactionAnchor = anchor;
			Instance._merchant = null;
			Instance._navigation.Open(MenuPage.Leaderboard);
			Instance.InvalidateLeaderboardCache();
			// A remote client with a ready network requests a fresh sync now and pushes the next
			// scheduled check back by SyncCheckSeconds.
			if (Instance.RemoteClient && Instance.NetworkReady)
			{
				Instance.SendMerchantRequest(Request.Sync, "", "", 0);
				Instance._nextNetworkSync = Time.unscaledTime + SyncCheckSeconds;
			}
		}
		private void InvalidateLeaderboardCache()
		{
			_nativeDirty = true;
		}
		/// <summary>
		/// Picking the current metric again flips the direction. A new metric starts descending,
		/// except Favourite, Player and Rank, which start ascending.
		/// </summary>
		private void SelectLeaderboardMetric(LeaderMetric metric)
		{
			if (_leaderMetric == metric) _leaderSortDescending = !_leaderSortDescending;
			else
			{
				_leaderMetric = metric;
				_leaderSortDescending = metric != LeaderMetric.Favourite && metric != LeaderMetric.Player && metric != LeaderMetric.Rank;
			}
		}
		/// <summary>
		/// The left column holds the filter and the option list, and the right side holds the
		/// table. Options must exist before RefreshNativeCommodityList can lay them out. Canvases
		/// are updated before the saved scroll position (default 1, the top) is applied, so it acts
		/// on the resized content.
		/// </summary>
		private void BuildNativeCommodityRanking(Transform board)
		{
			Transform left = UI.AddContainer(board, new Rect(8f, 56f, 217f, 508f), false).transform;
			InputField filter = UI.AddInput(left, new Rect(7f, 7f, 203f, 36f), new Rect(9f, 0f, 184f, 36f), _leaderSearch, 18, TextAnchor.MiddleLeft, InputField.ContentType.Standard, true, "FILTER");
			// A new filter jumps the list to the top, stops any wheel momentum, and saves the top
			// as the list's position.
			filter.onValueChanged.AddListener(value =>
			{
				_leaderSearch = value;
				RefreshNativeCommodityList();
				Canvas.ForceUpdateCanvases();
				ScrollRect resetScroll = _nativeCommodityList.parent.GetComponent<ScrollRect>();
				if (resetScroll is NorroLor.NativeListScroll native) native.CancelWheel();
				resetScroll.verticalNormalizedPosition = 1f;
				_nativeScrollPositions[CommodityScrollId] = 1f;
			});
			_nativeSearchField = filter;
			_nativeCommodityList = AddScroll(left, new Rect(7f, 51f, 203f, 450f), 450f, CommodityScrollId, true, ScrollStyle.CommodityList);
			BuildNativeCommodityOptions();
			RefreshNativeCommodityList();
			ScrollRect scroll = _nativeCommodityList.parent.GetComponent<ScrollRect>();
			_restoringCommodityScroll = true;
			Canvas.ForceUpdateCanvases();
			scroll.verticalNormalizedPosition = _nativeScrollPositions.TryGetValue(CommodityScrollId, out float position) ? position : 1f;
			_restoringCommodityScroll = false;
			// Scroll changes are saved only when no restore is in progress and the list is active.
			scroll.onValueChanged.AddListener(_ =>
			{
				if (!_restoringCommodityScroll && scroll.isActiveAndEnabled) _nativeScrollPositions[CommodityScrollId] = scroll.verticalNormalizedPosition;
			});
			// Kept so RefreshCommodityRankingTable can rebuild the table later without the
			// builder.
			_nativeCommodityTableParent = board;
			RefreshCommodityRankingTable();
		}
		/// <summary>
		/// Needs the parent set by BuildNativeCommodityRanking. The old table is deactivated before
		/// Destroy because Unity destroys objects at the end of the frame, and the new table would
		/// overlap it until then.
		/// </summary>
		private void RefreshCommodityRankingTable()
		{
			if (_nativeCommodityTableParent == null || MenuState == null) return;
			if (_nativeCommodityTable != null)
			{
				_nativeCommodityTable.gameObject.SetActive(false);
				UnityEngine.Object.Destroy(_nativeCommodityTable.gameObject);
			}
			MerchantLeaderboardEntry[] entries = MenuState.LeaderEntries.ToArray();
			Transform right = _nativeCommodityTable = UI.AddContainer(_nativeCommodityTableParent, new Rect(233f, 56f, 583f, 508f), false).transform;
			UI.AddText(right, new Rect(13f, 5f, 557f, 38f), string.IsNullOrEmpty(_leaderCommodity) ? "All Commodities" : ItemLabel(_leaderCommodity), 22, true, UI.NativeHeadingColor, TextAnchor.MiddleLeft);
			if (!string.IsNullOrEmpty(_leaderCommodity)) UI.AddIcon(right, new Rect(522f, 2f, 41f, 41f), _leaderCommodity);
			// An empty _leaderCommodity means all commodities and sums TradedItems. Otherwise each
			// player's amount of the selected commodity is summed.
			LeaderboardRow[] rows = entries.GroupBy(e => e.Player).Select(group => new LeaderboardRow
			{
				Name = LeaderPlayerName(group),
				Selected = string.IsNullOrEmpty(_leaderCommodity) ? group.Sum(e => e.TradedItems) : group.Sum(e => e.TradedCommodityAmount(_leaderCommodity))
			}).ToArray();
			NativeLeaderboardTable(right, new Rect(8f, 46f, 567f, 453f), rows, new[] { "Amount" }, new[] { LeaderMetric.Commodity }, "commodity");
		}
		/// <summary>
		/// "Show All" comes first, with an empty prefab. Listed commodities follow, sorted by
		/// display label ignoring case.
		/// </summary>
		private void BuildNativeCommodityOptions()
		{
			_nativeCommodityOptions.Clear();
			_nativeCommodityOptions.Add(NativeCommodityOption("", "Show All"));
			string[] prefabs = BountyCatalog.ListedCommodities().OrderBy(ItemLabel, StringComparer.OrdinalIgnoreCase).ToArray();
			foreach (string prefab in prefabs) _nativeCommodityOptions.Add(NativeCommodityOption(prefab, ItemLabel(prefab)));
		}
		/// <summary>
		/// Rows whose label contains the trimmed query, ignoring case, are shown and stacked 26
		/// apart. An empty query shows all rows. The content is never shorter than the 450
		/// viewport. For example, 20 matches give a height of 524.
		/// </summary>
		private void RefreshNativeCommodityList()
		{
			if (_nativeCommodityList == null) return;
			string query = (_leaderSearch ?? "").Trim();
			int position = 0;
			foreach (NativeCommodityOptionRow option in _nativeCommodityOptions)
			{
				bool show = query.Length == 0 || option.Name.IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0;
				// Rows without an element are skipped and take no slot.
				if (option.Element == null) continue;
				option.Element.SetActive(show);
				if (!show) continue;
				UI.SetRect(option.Element, new Rect(2f, 2f + position * 26f, 190f, 25f));
				bool active = string.Equals(option.Prefab, _leaderCommodity, StringComparison.Ordinal);
				NativeStyleCommodityOption(option, active);
				position++;
			}
			RectTransform content = _nativeCommodityList.GetComponent<RectTransform>();
			Vector2 size = content.sizeDelta;
			size.y = Mathf.Max(450f, position * 26f + 4f);
			content.sizeDelta = size;
		}
		/// <summary>
		/// The active row gets a stronger background alpha (0.28 against 0.2) and a
		/// heading-coloured label.
		/// </summary>
		private static void NativeStyleCommodityOption(NativeCommodityOptionRow option, bool active)
		{
			option.Surface.color = UI.NativeWithAlpha(UI.NativeRowColor, active ? 0.28f : 0.2f);
			if (option.Label != null) option.Label.color = active ? UI.NativeHeadingColor : Color.white;
		}
		private NativeCommodityOptionRow NativeCommodityOption(string prefab, string label)
		{
			Transform rowParent = UI.AddContainer(_nativeCommodityList, new Rect(2f, 2f, 190f, 25f), false).transform;
			Image surface = rowParent.gameObject.AddComponent<Image>();
			Button action = rowParent.gameObject.AddComponent<Button>();
			action.targetGraphic = surface;
			// A click selects the commodity, sorts it descending, restyles every row, rebuilds the
			// table, and refreshes _nativeContent from ReadMenuContent unless the gallery is open.
			action.onClick.AddListener(() =>
			{
				_leaderCommodity = prefab;
				_leaderMetric = LeaderMetric.Commodity;
				_leaderSortDescending = true;
				foreach (NativeCommodityOptionRow option in _nativeCommodityOptions)
				{
					bool active = option.Prefab == _leaderCommodity;
					NativeStyleCommodityOption(option, active);
				}
				RefreshCommodityRankingTable();
				if (!GalleryActive) _nativeContent = ReadMenuContent();
			});
			// The "Show All" row has no prefab, so it gets no icon.
			if (!string.IsNullOrEmpty(prefab)) UI.AddIcon(rowParent, new Rect(5f, 2f, 21f, 21f), prefab);
			Text rowLabel = UI.AddText(rowParent, new Rect(31f, 0f, 156f, 25f), label, 15, false, null, TextAnchor.MiddleLeft);
			return new NativeCommodityOptionRow { Element = rowParent.gameObject, Surface = surface, Label = rowLabel, Prefab = prefab, Name = label };
		}
	}
