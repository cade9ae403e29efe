/*
 * Holds the open menu page and a bit mask of the dialogs shown on it. Open switches page and
 * clears every dialog, and Set adds or removes dialog bits. ActiveDialog picks which one counts as
 * topmost by a fixed priority.
 */
namespace BeltaRa
{
    // Tracks the open merchant menu page and its stacked dialogs.
    internal sealed class MenuNavigation
    {
        /// <summary>
        /// Combination of MenuDialog flags.
        /// </summary>
        private MenuDialog _dialogs;

        internal MenuPage Page { get; private set; }

        internal bool IsOpen
        {
            get { return Page != MenuPage.None; }
        }

        internal bool IsTrading
        {
            // Both the trading page and the postal trade page count as trading.
            get { return Page == MenuPage.Trading || Page == MenuPage.PostalTrade; }
        }

        internal bool Has(MenuDialog dialog)
        {
            return (_dialogs & dialog) != 0;
        }

        // Topmost visible dialog, by priority.
        internal MenuDialog ActiveDialog
        {
            // Priority order is StaleOffer, Cart, Contributions, Upgrade, Settlement. For example,
            // Cart|Upgrade (20) gives Cart. DepositReview is never returned, so a mask of only 32
            // gives None.
            get
            {
                if (Has(MenuDialog.StaleOffer))
                {
                    return MenuDialog.StaleOffer;
                }
                if (Has(MenuDialog.Cart))
                {
                    return MenuDialog.Cart;
                }
                if (Has(MenuDialog.Contributions))
                {
                    return MenuDialog.Contributions;
                }
                if (Has(MenuDialog.Upgrade))
                {
                    return MenuDialog.Upgrade;
                }
                if (Has(MenuDialog.Settlement))
                {
                    return MenuDialog.Settlement;
                }
                return MenuDialog.None;
            }
        }

        internal void Open(MenuPage page)
        {
            Page = page;
            _dialogs = MenuDialog.None;
        }

        internal void Set(MenuDialog dialog, bool visible)
        {
            if (visible)
            {
                _dialogs |= dialog;
                return;
            }
            _dialogs &= ~dialog;
            // Hiding Contributions also hides Upgrade. For example, mask 12 becomes 0.
            if ((dialog & MenuDialog.Contributions) != 0)
            {
                _dialogs &= ~MenuDialog.Upgrade;
            }
        }
    }

    [System.Flags]
    internal enum MenuDialog
    {
        /// <summary>
        /// Each value is a distinct power of two, so dialogs combine in one mask.
        /// </summary>
        None = 0,
        Settlement = 1,
        StaleOffer = 2,
        Upgrade = 4,
        Contributions = 8,
        Cart = 16,
        DepositReview = 32
    }

    internal enum MenuPage
    {
        None = 0,
        Trading,
        PostalTrade,
        Development,
        Leaderboard,
        Mailbox
    }
}
