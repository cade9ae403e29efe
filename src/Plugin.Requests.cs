/*
 * Builds and refreshes the economy window and its floating event notice, and handles merchant
 * requests on the server. RebuildNativeWindow tears down and recreates the window body. It then
 * records a snapshot from ReadMenuContent and an AvailabilityFingerprint, so later changes to
 * those values can be detected. ReceiveMerchantRequest validates and decodes each client packet,
 * then answers it in one of four ways: a state sync, a direct reply, a stored receipt, or a
 * PendingMerchantTransaction. That transaction is kept in _pending per sender until a Commit or
 * Abort request arrives.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using Jotunn.Utils;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using NorroLor;

namespace BeltaRa
{
    public partial class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Replaces the whole window body rather than patching it. It does nothing until
        /// _nativeRoot exists.
        /// </summary>
        private void RebuildNativeWindow()
        {
            if(_nativeRoot==null)return;
            if(_nativeBody!=null)
            {
                // Saves the commodity list's scroll offset before the body is destroyed, so the
                // rebuilt list can reopen at the same place.
                if(_nativeCommodityList!=null)
                {
                    var scroll=_nativeCommodityList.parent.GetComponent<ScrollRect>();
                    _nativeScrollPositions[CommodityScrollId]=scroll.verticalNormalizedPosition;
                }
                // Deactivating first hides the old body at once, because Destroy only takes effect
                // at the end of the frame.
                _nativeBody.SetActive(false);UnityEngine.Object.Destroy(_nativeBody);
            }
            ClearNativeContentReferences();
            bool development=IsDevelopment;
            // Default height is 700 for the leaderboard and 670 otherwise. Development mode
            // replaces it with a height derived from the merchant's state.
            float height=IsLeaderboard?700f:670f;
            MerchantState developmentState=development&&MenuState!=null?MenuState.FindMerchant(_merchant):null;
            bool maxed=developmentState!=null&&developmentState.Level>=Progression.MaximumTier;
            if(developmentState!=null)
            {
                // Height is header plus frame plus footer. For example, a merchant below the top
                // tier with a frame height of 400 gives 78+400+30=508. If the Contributions or
                // Upgrade dialog is open, this is raised to at least 670. A trade message adds 22
                // more.
                height=(maxed?57f:78f)+DevelopmentFrameHeight(developmentState)+30f;
                if(_navigation.Has(MenuDialog.Contributions)||_navigation.Has(MenuDialog.Upgrade))height=Mathf.Max(height,670f);
                if(!string.IsNullOrEmpty(_tradeMessage))height+=22f;
            }
            // Width is 500 for a maxed merchant in development and 740 for other development
            // views. It is 880 everywhere else, including when Contributions is open in
            // development.
            float width=development&&!_navigation.Has(MenuDialog.Contributions)?(maxed?500f:740f):880f;
            _nativeRoot.GetComponent<RectTransform>().sizeDelta=new Vector2(width,height);
            // The mailbox view is drawn without the wood backdrop, so any existing backdrop is
            // removed.
            if(IsMailbox)
            {
                if(_nativeBackdrop!=null){_nativeBackdrop.SetActive(false);UnityEngine.Object.Destroy(_nativeBackdrop);_nativeBackdrop=null;}
            }
            else
            {
                if(_nativeBackdrop==null)
                {
                    // The backdrop is created once and reused. SetAsFirstSibling keeps it behind
                    // the content; later rebuilds only resize it.
                    _nativeBackdrop=GUIManager.Instance.CreateWoodpanel(_nativeRoot.transform,new Vector2(.5f,.5f),new Vector2(.5f,.5f),
                        Vector2.zero,width,height,false);
                    _nativeBackdrop.name="Economy_Backdrop";
                    _nativeBackdrop.transform.SetAsFirstSibling();
                }
                _nativeBackdrop.GetComponent<RectTransform>().sizeDelta=new Vector2(width,height);
            }
            _nativeBody=UI.AddContainer(_nativeRoot.transform,new Rect(0,0,860,680),false);
            _nativeBody.name="Economy_Content";
            var rect=_nativeBody.GetComponent<RectTransform>();
            // Anchors the body to the top centre of the root and offsets it 10 units down, so
            // content grows downward whatever height was chosen above.
            rect.anchorMax=rect.anchorMin=new Vector2(.5f,1f);rect.pivot=new Vector2(.5f,1f);
            rect.anchoredPosition=new Vector2(0,-10f);
            BuildWindow(_nativeBody.transform);
            // Records which page, dialog and review state were rendered, for later comparison with
            // the current navigation.
            _renderedPage=_navigation.Page;_renderedDialog=_navigation.ActiveDialog;
            _renderedReview=_navigation.Has(MenuDialog.DepositReview);
            // Gallery mode makes the body read-only and returns before the content snapshot and
            // fingerprint are taken, so both keep their previous values.
            if(GalleryActive)
            {
                MakeGalleryReadOnly(_nativeBody);
                return;
            }
            _nativeContent=ReadMenuContent();
            _nativeAvailabilityFingerprint=AvailabilityFingerprint();
        }
        /// <summary>
        /// Shows the timed event notice only while the economy window is hidden. When the window is
        /// visible, any notice is destroyed.
        /// </summary>
        private void RenderNativeNotice()
        {
            if(_nativeVisible)
            {
                if(_nativeNotice!=null)UnityEngine.Object.Destroy(_nativeNotice);
                _nativeNotice=null;_nativeNoticeText=null;
                return;
            }
            // Removes a notice whose display time has passed, using unscaled time so that pausing
            // or time scaling does not extend it.
            if(_nativeNotice!=null&&Time.unscaledTime>=_eventUntil)
            {UnityEngine.Object.Destroy(_nativeNotice);_nativeNotice=null;_nativeNoticeText=null;}
            if(string.IsNullOrEmpty(_eventTitle)||Time.unscaledTime>=_eventUntil)return;
            var text=_eventTitle+"\n"+_eventDetail;
            // Title and detail are combined into one string, so the panel is rebuilt only when
            // either part changes, not on every call.
            if(_nativeNotice!=null&&_nativeNoticeText==text)return;
            if(_nativeNotice!=null)UnityEngine.Object.Destroy(_nativeNotice);
            // The 560x90 panel sits at 86% of screen height on the front custom GUI layer,
            // independent of the window root.
            _nativeNotice=GUIManager.Instance.CreateWoodpanel(GUIManager.CustomGUIFront.transform,new Vector2(.5f,.86f),new Vector2(.5f,.86f),
                Vector2.zero,560,90,false);
            _nativeNotice.name="Economy_Notice";
            UI.AddText(_nativeNotice.transform,new Rect(12,9,536,35),_eventTitle,23,true,UI.NativeHeadingColor,TextAnchor.MiddleLeft);
            UI.AddText(_nativeNotice.transform,new Rect(12,44,536,33),_eventDetail,16,false,null,TextAnchor.MiddleLeft);
            _nativeNoticeText=text;
        }
        /// <summary>
        /// Formats a tick count as a short countdown. Negative input is clamped to zero and seconds
        /// are rounded up, so 0.2 s reads as 1 second. An hour or more is shown as hours and
        /// floored minutes, so 3661 s gives "1h 1m". From 60 s up to an hour, minutes are rounded
        /// up, so 61 s gives "2 minutes". Below 60 s, seconds are shown with singular or plural.
        /// </summary>
        private static string ShortRemaining(long ticks)
        {
            long s=(long)Math.Ceiling(Math.Max(0,ticks)/(double)TimeSpan.TicksPerSecond);
            if(s>=3600)return s/3600+"h "+(s%3600)/60+"m";
            if(s>=60){long minutes=(s+59)/60;return minutes+(minutes==1?" minute":" minutes");}
            return s+(s==1?" second":" seconds");
        }
        /// <summary>
        /// Builds a flat, ordered list of every value the current view displays, which is stored as
        /// _nativeContent after each rebuild. Values are appended by position, so the order of Add
        /// calls is part of the format. Reordering them changes what two snapshots compare as
        /// equal.
        /// </summary>
        private List<object> ReadMenuContent()
        {
            var content=new List<object>{_navigation.Page,_merchant,MenuState!=null};
            // Without state or a local player, only the page, merchant and state-present flag are
            // recorded.
            if(MenuState==null||Player.m_localPlayer==null)return content;
            if(IsMailbox)
            {
                // The inbox view tracks each visible mail item's prefab, amount and registration
                // status. The other mailbox view tracks whether mail is ready, plus each merchant
                // type's remote-trading flag in EconomyState.Types order.
                if(_mailInbox)foreach(var item in VisibleMail()){content.Add(item.Prefab);content.Add(item.Amount);content.Add(Compatibility.Registered(item.Prefab));}
                else
                {
                    content.Add(ReadyMail>0);
                    foreach(var merchantType in EconomyState.Types)
                        content.Add(Tuning.Progression.HasRemoteTrading(MenuState.Tier(merchantType)));
                }
                return content;
            }
            if(IsLeaderboard)
            {
                foreach(var entry in MenuState.LeaderEntries)
                {
                    content.Add(entry.Player);content.Add(entry.PlayerName);
                    // In commodity mode each entry records either its total traded items or, when
                    // a commodity is selected, the amount of that commodity. Otherwise it records
                    // the merchant, coins, trades, upgrades and traded items.
                    if(_leaderCommodities)
                        content.Add(string.IsNullOrEmpty(_leaderCommodity)?entry.TradedItems:entry.TradedCommodityAmount(_leaderCommodity));
                    else
                    {
                        content.Add(entry.Merchant);content.Add(entry.CoinsEarned);content.Add(entry.Trades);
                        content.Add(entry.UpgradesStarted);content.Add(entry.TradedItems);
                    }
                }
                return content;
            }
            if(IsDevelopment)
            {
                ReadDevelopmentContent(content);
                return content;
            }
            // Views that are neither trading nor one of the special pages contribute only the
            // three base values.
            if(_navigation.IsTrading) ReadTradingContent(content);
            return content;
        }
        /// <summary>
        /// Appends what the trading view depends on: the tier, the bounty offer's own content, and
        /// whether a contract cooldown is active. The cooldown flag is always false while
        /// restrictions are removed. It also appends the restriction, settlement and
        /// pending-deposit flags, then per-item deposit figures and the eligible buy listings.
        /// </summary>
        private void ReadTradingContent(List<object> content)
        {
            int tier=MenuState.Tier(_merchant);content.Add(tier);
            var spec=MenuPurchaseContract(_merchant);BountyOffer.AppendContent(content,spec);
            long player=Player.m_localPlayer.GetPlayerID();
            content.Add(!MenuRestrictionsRemoved&&MenuState.CooldownRemainingTicks(_merchant,player,
                DateTime.UtcNow.Ticks,ContractCooldownMinutes.Value)>0);
            content.Add(MenuRestrictionsRemoved);content.Add(SettlementBusy);content.Add(_commissionDepositToken!=0);
            if(spec?.Items!=null)
            {
                var assignment=MenuAssignment();
                // Null items are skipped. A missing assignment records 0 for each item, so the
                // list length still depends only on the bounty spec. Withdrawable amounts are
                // added only while the Contributions dialog is open.
                foreach(var item in spec.Items)if(item!=null)
                {
                    content.Add(assignment?.Deposited(item.Prefab)??0);
                    if(_navigation.Has(MenuDialog.Contributions))content.Add(assignment?.WithdrawableDeposit(item.Prefab,MenuRestrictionsRemoved)??0);
                }
            }
            foreach(var item in MerchantBuyCatalog.Eligible(_merchant,tier,MenuState)){content.Add(item.Key);content.Add(item.Premium);}
        }
        /// <summary>
        /// Appends the merchant's level, construction timing and target level, plus the unlock
        /// ceiling and restriction flag.
        /// </summary>
        private void ReadDevelopmentContent(List<object> content)
        {
            var state=MenuState.FindMerchant(_merchant);content.Add(state.Level);
            content.Add(state.ConstructionEndsUtcTicks);
            content.Add(state.ConstructionStartedUtcTicks);
            content.Add(state.ConstructionTargetLevel);
            content.Add(MenuHighestUnlockedTier());content.Add(MenuRestrictionsRemoved);
            // A maxed merchant or one under construction shows no resource list, so the snapshot
            // stops here.
            if(state.Level>=Progression.MaximumTier||state.ConstructionEndsUtcTicks>0)return;
            bool contributing=_navigation.Has(MenuDialog.Contributions);
            long player=Player.m_localPlayer.GetPlayerID();
            // The Contributions dialog lists adjustable items together with the player's available
            // amount. Otherwise the fixed requirements for the current level are listed, with
            // totals only.
            foreach(var resource in contributing
                ?MerchantUpgradeCatalog.AdjustmentItems(MenuState,state,player,state.Level,MenuRestrictionsRemoved)
                :MerchantUpgradeCatalog.ForLevel(state.Level))
            {
                content.Add(resource.Prefab);
                content.Add(EconomyState.ContributionTotal(state,resource.Prefab));
                if(contributing)content.Add(MenuState.AvailableContribution(state,player,resource.Prefab,MenuRestrictionsRemoved));
            }
            // The Upgrade dialog also depends on the duration label and on every positive
            // contribution entry.
            if(_navigation.Has(MenuDialog.Upgrade))
            {
                content.Add(ConstructionDurationLabel());
                foreach(var entry in state.Contributions)
                    if(entry!=null&&entry.Amount>0){content.Add(entry.Prefab);content.Add(entry.Amount);}
            }
        }
        /// <summary>
        /// Returns a small number for availability that can change with time alone. It returns 0
        /// for mailbox, leaderboard or missing state. In development it returns the highest
        /// unlocked tier. Otherwise it counts 2 when mail mode can pay postage and adds 1 once a
        /// shown commission timer has run out, so the result ranges from 0 to 3.
        /// </summary>
        private int AvailabilityFingerprint()
        {
            if(State==null||Player.m_localPlayer==null||IsMailbox||IsLeaderboard)return 0;
            if(IsDevelopment)
                return HighestUnlockedTier(MenuRestrictionsRemoved);
            int fingerprint=MailMode&&CanPayPostage?2:0;
            if(_nativeCommissionTimer!=null)
            {
                long remaining=State.CooldownRemainingTicks(_merchant,Player.m_localPlayer.GetPlayerID(),
                    DateTime.UtcNow.Ticks,ContractCooldownMinutes.Value);
                if(remaining<=0)fingerprint++;
            }return fingerprint;
        }
        /// <summary>
        /// Server-side entry point for all merchant, mail and upgrade requests. Every exit either
        /// replies to the sender or returns silently. Exceptions, including malformed packets, are
        /// logged in the catch block and produce no reply.
        /// </summary>
        private void ReceiveMerchantRequest(long sender,ZPackage pkg)
        {
            // Only the server handles these requests. Packets over 1 MiB, unknown peers and
            // senders refused by the rate limiter are dropped without a reply.
            if(ZNet.instance==null||!ZNet.instance.IsServer()||pkg==null||pkg.Size()>1048576)return;
            var peer=ZNet.instance.GetPeer(sender);
            if(peer==null||!_requestLimiter.Allow(sender,DateTime.UtcNow.Ticks))return;
            try
            {
                // The token is read immediately after the request name so that every rejection can
                // be matched to the client's request.
                var request=Protocol.ReadRequest(pkg.ReadString());long token=pkg.ReadLong();
                if(request==Request.Unknown){Reject(sender,token,"Unknown request.");return;}
                // While the world economy is not yet hosted, only Sync and ResetUpgrades get a
                // retry message. Other requests are dropped.
                if(!World.IsHost(WorldUid))
                {
                    if(request==Request.Sync||request==Request.ResetUpgrades) Reject(sender,token,"World economy is still loading; retrying.");
                    return;
                }
                // The fixed fields are always read in this order. count means different things per
                // request: a revision for Check, a quantity for Buy, a target tier for upgrades,
                // and an input to postage validation for postal requests.
                string merchant=pkg.ReadString(),prefab=pkg.ReadString();int count=pkg.ReadInt(),parts=pkg.ReadInt();
                // The amount list is capped at 48 for MailCart, 2400 for MailAck and MailDiscard,
                // and 24 otherwise. Out-of-range sizes throw, and the throw ends in the catch
                // block.
                if(parts<0||parts>(request==Request.MailCart?48:request==Request.MailAck||request==Request.MailDiscard?2400:24)) throw new InvalidDataException("Invalid submission size");
                var amounts=new int[parts];for(int i=0;i<parts;i++)amounts[i]=pkg.ReadInt();
                long player=ResolvePeerPlayerID(peer);if(player<=0){Reject(sender,token,"Economy: waiting for player character initialization.",ErrorCode.WaitingForCharacter);return;}
                // A pending world save must succeed before any request is processed, so responses
                // never describe unsaved state.
                peer.m_playerID=player;if(World.SavePending&&!Save()){Reject(sender,token,SaveRejected);return;}
                bool passiveRequest=request==Request.Sync||request==Request.Check;
                bool peerAdmin=ServerAllowsAdminTest(peer);
                // The trailing flag records whether this sender asks for removed restrictions. The
                // warning is logged only when the sender is newly added to the set and is not a
                // server admin. Clearing the flag removes the sender from the set.
                if(pkg.ReadBool())
                {
                    if(_serverAdminRequested.Add(sender)&&!ServerAllowsAdminTest(peer))
                        Log.LogWarning("RemoveRestrictions requested by a peer not on the server admin list. Normal mail delivery applies.");
                }else _serverAdminRequested.Remove(sender);
                bool isAdmin=ServerAllowsAdminTest(peer);
                // Admin status is compared before and after the flag is applied. A change forces a
                // full state send, so the client sees the new privileges.
                bool adminChanged=peerAdmin!=isAdmin;
                // Sync and Check only refresh offers and report state. A Check whose revision
                // still matches, with no admin change, gets the short Unchanged reply instead of
                // the full state.
                if(passiveRequest)
                {
                    if(BountyOffers.RefreshOffers(State,player,ContractCooldownMinutes.Value,false,isAdmin)&&!Save())
                    {Reject(sender,token,SaveRejected);return;}
                    if(request==Request.Check&&count==World.Revision&&!adminChanged)Respond(sender,Reply.Unchanged,token);
                    else SendState(sender,token);
                    return;
                }
                if(adminChanged)SendState(sender,token);
                if(request==Request.TxRecover){RecoverTransaction(sender,player,token);return;}
                if(request==Request.TxAck){AcknowledgeTransaction(sender,player,token);return;}
                // Commit, Abort and ResetUpgrades are accepted without a valid merchant identity.
                // Every other request needs one.
                if(!MerchantIdentity.TryParse(merchant,out MerchantId _)&&
                    request!=Request.Commit&&request!=Request.Abort&&request!=Request.ResetUpgrades)
                    {Reject(sender,token,"Unknown merchant.");return;}
                // ViewBounty never replies. Out of range, it is honoured only for a merchant with
                // remote trading when the peer stands near a mailbox. Admin views are not
                // recorded, and a save happens only when the view mark actually changed.
                if(request==Request.ViewBounty)
                {
                    if(!MerchantAccess.CanInteract(peer,merchant,Request.ViewBounty))
                    {
                        bool remote=Tuning.Progression.HasRemoteTrading(State.Tier(merchant));
                        if(!remote||!MailLocations.TryPeerPosition(peer,out Vector3 viewPosition)||
                            !MailLocations.NearMailbox(viewPosition,out Vector3 _))
                            return;
                    }
                    if(!isAdmin&&State.MarkMarketViewed(merchant,player,prefab,DateTime.UtcNow.Ticks))Save();
                    return;
                }
                // Abort cancels the reservation only when the token matches this sender's pending
                // transaction, so a late abort cannot cancel a newer one.
                if(request==Request.Abort){if(_pending.TryGetValue(sender,out var cancelled)&&cancelled.Token==token){CancelReservation(cancelled);_pending.Remove(sender);}return;}
                if(request==Request.Commit){CommitMerchantRequest(sender,token,peer);return;}
                // Mail acknowledgement is confirmed only after the claim is saved. On failure the
                // collection stays pending so the client can retry.
                if(request==Request.MailAck)
                {
                    if(!TryCompleteClaim(player,prefab,amounts))
                    {Reject(sender,token,"Mail acknowledgement could not be saved. Collection remains pending.");return;}
                    Respond(sender,Reply.MailAcked,token,p=>p.Write(prefab));
                    SendState(sender,token);return;
                }
                // A token that already has a receipt is answered with that receipt and not
                // processed again, which makes retried requests idempotent.
                var previous=State.Receipt(player,token);
                if(previous!=null){SendTransactionReceipt(sender,previous);return;}
                // Each sender and each player may have only one pending transaction at a time.
                if(_pending.ContainsKey(sender)||_pending.Values.Any(transaction=>transaction.Player==player)){Reject(sender,token,"Finish the previous transaction first.");return;}
                // Upgrade reset is admin-only. It is refused while any transaction, from any
                // player, is pending, because reservations could refer to the upgrades being
                // reset.
                if(request==Request.ResetUpgrades)
                {
                    if(!isAdmin){Reject(sender,token,"Not authorized.");return;}
                    if(_pending.Count>0){Reject(sender,token,"Finish pending transactions before resetting.");return;}
                    if(!TryPersist(State.ResetMerchantUpgrades,null))
                    {Reject(sender,token,"Reset could not be saved. No changes committed. Check server log.");return;}
                    if(BountyOffers.RefreshOffers(State,player,ContractCooldownMinutes.Value,false,isAdmin))Save();
                    Respond(sender,Reply.UpgradesReset,token);SendState(sender,token);
                    return;
                }
                if(request==Request.MailQuote)
                {
                    if(!MailLocations.TryPeerPosition(peer,out Vector3 fromQuote))
                    {Reject(sender,token,"Economy: waiting for player character initialization.",
                        ErrorCode.WaitingForCharacter);return;}
                    // The quote sends the distance as a round-trip ("R") invariant-culture string,
                    // so the client gets the exact float whatever its locale.
                    string quoteRejection=QuotePostage(merchant,fromQuote,out float distance,out int quoteFee,isAdmin);
                    if(quoteRejection!=null){Reject(sender,token,quoteRejection);return;}
                    Respond(sender,Reply.MailQuote,token,p=>{p.Write(merchant);
                        p.Write(distance.ToString("R",CultureInfo.InvariantCulture));
                        p.Write(quoteFee);});
                    return;
                }
                if(request==Request.MailDiscard)
                {
                    // Discard needs the peer near a mailbox and a pipe-separated prefab list
                    // matching the submitted amounts. Any mismatch rejects the whole discard.
                    if(!MailLocations.TryPeerPosition(peer,out Vector3 position)||!MailLocations.NearMailbox(position,out Vector3 _)||
                        !TryDiscardMail(player,prefab.Split(new[]{'|'}),amounts))
                    {Reject(sender,token,"Mail changed or collection is pending. Review the mailbox.");return;}
                    SendState(sender,token);Respond(sender,Reply.MailDiscarded,token);return;
                }
                if(request==Request.MailClaim)
                {
                    // Claiming mail only opens a claim. The offer carries the claim id and items,
                    // and the items are removed only when a later MailAck for that claim succeeds.
                    if(!MailLocations.TryPeerPosition(peer,out Vector3 claimPosition)||!MailLocations.NearMailbox(claimPosition,out Vector3 _)||
                        !TryBeginMailClaim(player,prefab,out MailClaim claim))
                    {Reject(sender,token,"No collectible mail. Retry the previous selection or Select All; missing mods may also block collection.");return;}
                    Respond(sender,Reply.MailOffer,token,p=>{p.Write(claim.Id);Packet.WriteAmounts(p,claim.Items.Select(x=>x.Prefab).ToArray(),claim.Items.Select(x=>x.Amount).ToArray());});
                    return;
                }
                // Requests classed as direct require the peer to be within reach of the merchant.
                if(MerchantAccess.IsDirect(request)&&!MerchantAccess.CanInteract(peer,merchant,request))
                {Reject(sender,token,"Move closer to the merchant before continuing.");return;}
                bool postal=Protocol.IsPostal(request);
                bool commission=request==Request.MailDepositCommission;
                // A commission deposit by mail needs the peer's position and must pass the mailbox
                // access check for that merchant.
                if(commission)
                {
                    if(!MailLocations.TryPeerPosition(peer,out Vector3 commissionPosition))
                    {Reject(sender,token,"Economy: waiting for player character initialization.",
                        ErrorCode.WaitingForCharacter);return;}
                    string commissionRejection=MailLocations.CheckAccess(
                        State,merchant,commissionPosition,out Vector3 _,out Vector3 _,isAdmin);
                    if(commissionRejection!=null){Reject(sender,token,commissionRejection);return;}
                }
                int requestFee=0;
                // postal is worked out before the mail kinds are remapped below, so postage
                // validation and the mailbox capacity check still apply to mailed trades and
                // deposits.
                if(postal&&(!ValidatePostalRequest(peer,merchant,count,out requestFee)||!CanQueueMail(player)))
                {Reject(sender,token,"Postage changed, merchant unavailable or mailbox full. Reopen mailbox.");return;}
                // After validation, mailed deposits and trades follow the same path as direct
                // ones. ViaMailbox records the commission case, and Postage carries the fee.
                if(request==Request.MailDepositCommission)request=Request.DepositCommission;
                if(request==Request.MailTrade)request=Request.Trade;
                if(BountyOffers.RefreshOffers(State,player,ContractCooldownMinutes.Value,false,isAdmin)&&!Save())
                {Reject(sender,token,SaveRejected);return;}
                var tx=new PendingMerchantTransaction{Kind=request,Peer=sender,Player=player,Token=token,Merchant=merchant,
                    Free=isAdmin};
                // A cart is validated as a whole, its total becomes the coin cost, and its stock
                // is reserved straight away. The offer refresh time is recorded as StockEpoch.
                if(request==Request.MailCart)
                {
                    CartOrder[] orders;int total;
                    if(!TryMailCart(merchant,player,prefab.Split(new[]{'|'}),amounts,requestFee,isAdmin,out orders,out total))
                    {Reject(sender,token,"Cart or stock changed. Review purchase.");return;}
                    tx.Coins=total;tx.Cart=orders;tx.StockEpoch=State.NextGlobalOfferRefreshUtcTicks;
                    ReserveMailCart(orders);
                }
                else if(request==Request.Buy)
                {
                    var listing=MerchantBuyCatalog.Find(merchant,prefab);
                    var purchaseStatus=ValidateOrder(listing,count,player,isAdmin,out int final);
                    if(purchaseStatus!=PurchaseStatus.Ready)
                    {
                        string reason=purchaseStatus==PurchaseStatus.BountyReserved
                            ?"Requested by your current bounty. Temporarily unavailable.":
                            purchaseStatus==PurchaseStatus.OutOfStock?"OUT OF STOCK.":"Item unavailable.";
                        Reject(sender,token,reason);return;
                    }
                    int stock=State.Stock(merchant,prefab,listing.BaseStock);
                    // The client must send exactly one amount equal to the server's unit price.
                    // For example, a price of 25 with count 4 costs 100 coins. The total is
                    // computed in long and must fall between 1 and int.MaxValue.
                    if(amounts.Length!=1||amounts[0]!=final){Reject(sender,token,"Prices changed. Review your cart.");return;}
                    long totalCoins=(long)final*count;
                    if(totalCoins<=0||totalCoins>int.MaxValue){Reject(sender,token,"Invalid price.");return;}
                    tx.Prefab=prefab;tx.Quantity=count;tx.Coins=(int)totalCoins;tx.StockEpoch=State.NextGlobalOfferRefreshUtcTicks;
                    tx.Items=new[]{"Coins"};tx.Amounts=new[]{(int)totalCoins};
                    // Stock is reduced now, at prepare time. The reservation is recorded and saved
                    // below, and CancelReservation is the undo path.
                    State.SetStock(merchant,prefab,stock-count);
                }
                else if(request==Request.DepositCommission||request==Request.Trade)
                {
                    var assignment=ActivePurchaseCommission(merchant,player,
                        DateTime.UtcNow.Ticks,isAdmin);
                    var purchased=BountyCatalog.FromAssignment(assignment);
                    // The prefab must match the active bounty. A deposit must be a valid
                    // adjustment. A trade must pass the exact-payment check, and every submitted
                    // amount must be zero.
                    if(!BountyOffer.Matches(purchased,prefab)||(request==Request.DepositCommission?
                        !BountyValidation.CanAdjustDeposit(assignment,purchased,amounts,isAdmin):
                        !BountyValidation.HasExactPayment(assignment,purchased,amounts)||
                        amounts.Any(n=>n!=0)))
                        {RejectChangedCommission(sender,token,merchant);return;}
                    tx.ContractFingerprint=prefab;tx.Items=purchased.Items.Select(i=>i.Prefab).ToArray();tx.Amounts=amounts;tx.Free=isAdmin;
                }
                else if(request==Request.AdjustUpgrade)
                {
                    var state=State.FindMerchant(merchant);
                    string[] prefabs=prefab.Split(new[]{'|'});
                    // count is the target tier here, and the pipe-separated prefabs pair by
                    // position with amounts.
                    if(!UpgradeContributions.Validate(State,state,player,count,prefabs,amounts,isAdmin))
                        {Reject(sender,token,"Invalid or stale contribution selection.");return;}
                    tx.Tier=count;tx.Items=prefabs;tx.Amounts=amounts;tx.Free=isAdmin;
                }
                else if(request==Request.Upgrade)
                {
                    var state=State.FindMerchant(merchant);
                    // The upgrade must target exactly the next level, with no construction
                    // running. It starts at once through TryPersist and replies Upgraded without
                    // creating a pending transaction.
                    if(count!=state.Level+1||state.ConstructionEndsUtcTicks>0)
                        {Reject(sender,token,"Merchant development changed. Review the current upgrade.");return;}
                    if(state.Level>=Progression.MaximumTier||state.Level+1>HighestUnlockedTier(isAdmin)||
                        !MerchantUpgradeCatalog.HasRequiredMaterials(State,state))
                        {Reject(sender,token,"Upgrade prerequisites not met.");return;}
                    if(!TryPersist(()=>State.StartUpgrade(state,count,player,peer.m_playerName,isAdmin,
                        BuildMinutes.Value,DateTime.UtcNow.Ticks),null))
                        {Reject(sender,token,SaveRejected);return;}
                    Respond(sender,Reply.Upgraded,token,p=>p.Write(merchant));
                    return;
                }else {Reject(sender,token,"Unknown request.");return;}
                // Each prepared transaction expires 30 seconds after creation.
                tx.Postage=requestFee;tx.ViaMailbox=commission;tx.Expires=DateTime.UtcNow.AddSeconds(30).Ticks;
                if(tx.Kind==Request.Buy||tx.Kind==Request.MailCart)
                {
                    // Buy and cart reservations must be saved before the transaction is stored. If
                    // the save fails, the reservation is undone and the request rejected.
                    RecordStockReservation(tx);
                    if(!Save()){CancelReservation(tx);Reject(sender,token,"Stock reservation could not be saved.");return;}
                }
                _pending[sender]=tx;
                // The Prepared reply tells the client what it must pay. Postage or a cart uses the
                // computed billing. Deposits, trades and adjustments list only positive amounts.
                // Free (admin) transactions send empty lists in both of those cases.
                Respond(sender,Reply.Prepared,token,p=>{
                    p.Write(Protocol.Name(tx.Kind));
                    if(tx.Postage>0||tx.Kind==Request.MailCart)
                    {
                        TransactionPayment(tx,out string[] billingItems,out int[] billingAmounts);
                        Packet.WriteAmounts(p,billingItems,billingAmounts);
                    }else if(tx.Kind==Request.AdjustUpgrade||tx.Kind==Request.DepositCommission||tx.Kind==Request.Trade)
                    {
                        Packet.WriteAmounts(p,tx.Free?Array.Empty<string>():tx.Items.Where((name,i)=>tx.Amounts[i]>0).ToArray(),
                            tx.Free?Array.Empty<int>():tx.Amounts.Where(n=>n>0).ToArray());
                    }else Packet.WriteAmounts(p,tx.Free?Array.Empty<string>():tx.Items,tx.Free?Array.Empty<int>():tx.Amounts);
                });
            }
            catch(Exception ex)
            {
                // The exception ends handling without a reply, and any transaction not yet stored
                // in _pending is left unrecorded.
                Log.LogError($"[ECON-NET] Merchant request failed: {ex}");
            }
        }
    }
}
