/*
 * Drives the merchant window: opening and closing it, peeling dialogs off one layer at a time,
 * claiming mail, exporting gallery screenshots, and building the status text, sounds and
 * confirmation modals it shows. Navigation state lives in _navigation. Methods set _nativeDirty
 * whenever what the window shows changes. While the gallery is active, the Menu* accessors switch
 * reads from live economy, tier and inventory data to gallery sample data. Mail claims take one of
 * two paths. A remote client sends a request and waits for the reply until a timeout. Otherwise
 * the claim is checked and accepted locally.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Logging;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace BeltaRa {
    public partial class Plugin : BaseUnityPlugin {
        /// <summary>
        /// Builds the claim string from selected mail that is still visible, sorted ordinally and
        /// joined with "|". The result therefore does not depend on the order in which the player
        /// ticked items; for example, a selection of Wood then Coins becomes "Coins|Wood". An empty
        /// result makes no claim.
        /// </summary>
        void CollectSelected(){
            var selected=VisibleMail().Where(item=>_mailSelected.Contains(item.Prefab)).Select(item=>item.Prefab).OrderBy(name=>name,StringComparer.Ordinal).ToArray();
            if(selected.Length==0)return;ClaimMail(string.Join("|",selected));
        }
        /// <summary>
        /// Does nothing without ready mail, available mail actions or a local player. A remote
        /// client only sends the request and records which reply to expect. Locally, the player
        /// must stand near a mailbox and the claim must begin successfully before AcceptMailOffer
        /// runs with the claim's id and items.
        /// </summary>
        void ClaimMail(string selected){
            if(ReadyMail==0||!MailActionsAvailable||Player.m_localPlayer==null)return;
            if(RemoteClient){
                if(!NetworkReady)return;
                SendMerchantRequest(Request.MailClaim,EconomyState.Types.First(),selected);
                // The token is read after SendMerchantRequest, so it holds whatever value
                // _requestSequence has once the request is sent. The expiry time bounds how long
                // the window waits for that reply.
                _mailClaimToken=_requestSequence;
                _mailClaimExpires=Time.unscaledTime+MailResponseTimeout;
                _nativeDirty=true;
                return;
            }
            Vector3 position;
            if(!MailLocations.NearMailbox(Player.m_localPlayer.transform.position,out position)||
               !TryBeginMailClaim(Player.m_localPlayer.GetPlayerID(),selected,out var claim)){
                _mailMessage="No collectible mail. Retry the previous selection or Select All.";_nativeDirty=true;return;
            }
            AcceptMailOffer(claim.Id,claim.Items.ToArray());
        }
        /// <summary>
        /// After the receipt is cleared, the inbox view is shown again only if more mail is ready.
        /// </summary>
        void DismissMailReceipt(){
            _mailReceipt.Clear();
            _mailInbox=ReadyMail>0;
            _mailMessage=null;
            _nativeDirty=true;
        }
        internal static bool IsInfoOpen=>Instance!=null&&Instance.IsMenuOpen;
        /// <summary>
        /// Stays true for a short time after the window closes, because CloseMerchantWindow sets
        /// _cameraReleaseAt 0.15 seconds ahead.
        /// </summary>
        internal static bool GuardMenuCamera=>IsInfoOpen||(Instance!=null&&Time.unscaledTime<Instance._cameraReleaseAt);
        /// <summary>
        /// Picks a random dialogue line for the merchant. A null target, a missing chat instance or
        /// an unparsable merchant name makes it silently do nothing. A MerchantName component
        /// speaks the line if present; otherwise chat text is placed 1.45 units above the target.
        /// </summary>
        static void SpeakAt(Transform target,string merchant){
            if(target==null||global::Chat.instance==null||!MerchantIdentity.TryParse(merchant,out var id))return;
            var lines=Tuning.Dialogue.Lines[id];
            int line=DialogueRng.Next(lines.Count);
            string text=lines[line];
            var name=target.GetComponent<MerchantName>();
            if(name!=null)name.Speak(text);
            else global::Chat.instance.SetNpcText(target.gameObject,Vector3.up*1.45f,15,SuccessFeedbackSeconds,merchant+" Trader",text,false);
        }
        internal static void OpenInfo(string merchant,bool upgrade,Transform anchor=null){if(Instance!=null)Instance.ShowInfo(merchant,upgrade,anchor);}
        /// <summary>
        /// While the gallery is active, this never dismisses dialogs. It only ends the gallery, and
        /// only when no console wait is pending and the console is hidden.
        /// </summary>
        internal static void CloseInfo(){
            if(Instance!=null){
                if(Instance.GalleryActive){if(!Instance._galleryAwaitConsole&&!global::Console.IsVisible())Instance.CloseGallery();return;}
                Instance.DismissDialog();
            }
        }
        /// <summary>
        /// Each call removes exactly one layer, in this order: the mail receipt, then a pending
        /// mail discard, then the active dialog. Contributions in mail mode closes the deposit
        /// review first. Settlement cancels the trade confirmation, and with no dialog open the
        /// whole window closes.
        /// </summary>
        void DismissDialog(){
            _nativeDirty=true;
            if(IsMailbox&&(_mailReceipt.Count>0)){DismissMailReceipt();return;}
            if(IsMailbox&&_mailDiscard!=null){_mailDiscard=null;return;}
            switch(_navigation.ActiveDialog){
                case MenuDialog.Contributions:
                    if(_navigation.Has(MenuDialog.DepositReview)&&MailMode){_navigation.Set(MenuDialog.DepositReview,false);break;}
                    _navigation.Set(MenuDialog.Contributions,false);break;
                case MenuDialog.Settlement:CancelTradeConfirmation();break;
                case MenuDialog.None:CloseMerchantWindow();break;
                default:_navigation.Set(_navigation.ActiveDialog,false);break;
            }
        }
        EconomyState MenuState=>_galleryState??State;
        bool MenuRestrictionsRemoved=>!GalleryActive&&RestrictionsRemoved;
        /// <summary>
        /// Gallery index 4 shows tier 3 as the highest unlocked tier; every other gallery page
        /// shows tier 7.
        /// </summary>
        int MenuHighestUnlockedTier()=>GalleryActive?(_galleryIndex==4?3:7):HighestUnlockedTier(MenuRestrictionsRemoved);
        int MenuInventoryAmount(string prefab)=>GalleryActive?(_galleryInventory.TryGetValue(prefab,out int amount)?amount:0):InventoryAmount(prefab);
        /// <summary>
        /// In gallery mode this reads Player.m_localPlayer directly, so it needs a local player to
        /// exist.
        /// </summary>
        AssignedContract MenuAssignment()=>GalleryActive?MenuState.Assigned(_merchant,Player.m_localPlayer.GetPlayerID()):CurrentAssignment();
        BountySpec MenuContract()=>GalleryActive?BountyCatalog.FromAssignment(MenuAssignment()):CurrentContract();
        bool IsMenuOpen=>_navigation.IsOpen;
        bool IsDevelopment=>_navigation.Page==MenuPage.Development;
        bool IsLeaderboard=>_navigation.Page==MenuPage.Leaderboard;
        bool IsMailbox=>_navigation.Page==MenuPage.Mailbox;
        /// <summary>
        /// Resets per-visit state before opening: it ends any gallery, clears mail selection and
        /// cart amounts, and forces an early network sync for remote clients. Upgrade opens the
        /// Development page; otherwise Trading opens. _contract is left null when no economy state
        /// has arrived yet.
        /// </summary>
        void ShowInfo(string merchant,bool upgrade,Transform anchor){
            if(GalleryActive)CloseGallery();
            if(RemoteClient)_nextNetworkSync=0f;
            _mailDiscard=null;_mailSelected.Clear();
            _merchant=merchant;_interactionAnchor=anchor;
            // Opening a terminal for trading clears any speech the merchant is showing, so an old
            // line does not hang over the menu.
            if(!upgrade&&anchor!=null&&anchor.GetComponent<MerchantTerminal>()!=null&&global::Chat.instance!=null){
                var name=anchor.GetComponent<MerchantName>();
                if(name!=null)name.ClearSpeech();else global::Chat.instance.ClearNpcText(anchor.gameObject);
            }
            CancelCart();_shopAmounts.Clear();
            _navigation.Open(upgrade?MenuPage.Development:MenuPage.Trading);
            _nativeDirty=true;_confirmedContract=null;
            _tradeMessage=_buyFeedback=null;_staleOfferRefundFailed=false;
            _contract=State==null?null:CurrentContract();
        }
        void CheckInteractionDistance(){
            if(!IsMenuOpen||_interactionAnchor==null||Player.m_localPlayer==null)return;
            // Comparing squared distance with 25 closes the window once the player moves more than
            // 5 units from the anchor.
            if((Player.m_localPlayer.transform.position-_interactionAnchor.position).sqrMagnitude>25f)CloseMerchantWindow();
        }
        /// <summary>
        /// The anchor and merchant name are captured before the state is cleared, so the merchant
        /// can speak afterwards. This happens only when closing the Trading page outside the
        /// gallery.
        /// </summary>
        void CloseMerchantWindow(){
            Transform reaction=!GalleryActive&&_navigation.Page==MenuPage.Trading?_interactionAnchor:null;
            string reactedMerchant=_merchant;
            _cameraReleaseAt=Time.unscaledTime+0.15f;_mailQuoteToken=0L;
            _navigation.Open(MenuPage.None);_interactionAnchor=null;
            CancelCart();_shopAmounts.Clear();
            if(reaction!=null)SpeakAt(reaction,reactedMerchant);
        }
        /// <summary>
        /// Returns the screen-pixel rectangle to capture. On the Mailbox page this is the
        /// Economy_Modal under the body; otherwise it is the native root. It throws if that panel
        /// is missing or inactive. An overlay canvas needs no camera, and a world-space canvas
        /// without one falls back to Camera.main.
        /// </summary>
        RectInt GalleryCaptureBounds(){
            var modal=IsMailbox&&_nativeBody!=null?_nativeBody.transform.Find("Economy_Modal")?.GetComponent<RectTransform>():_nativeRoot==null?null:_nativeRoot.GetComponent<RectTransform>();
            if(modal==null||!modal.gameObject.activeInHierarchy)throw new InvalidOperationException("Gallery panel is not visible.");
            var source=modal.GetComponentInParent<Canvas>();
            var canvas=source==null?null:source.rootCanvas;
            var camera=canvas==null||canvas.renderMode==RenderMode.ScreenSpaceOverlay?null:canvas.worldCamera;
            if(canvas!=null&&canvas.renderMode==RenderMode.WorldSpace&&camera==null)camera=Camera.main;
            var corners=new Vector3[4];modal.GetWorldCorners(corners);
            var min=new Vector2(float.PositiveInfinity,float.PositiveInfinity);
            var max=new Vector2(float.NegativeInfinity,float.NegativeInfinity);
            foreach(var corner in corners){
                var screen=RectTransformUtility.WorldToScreenPoint(camera,corner);
                min=Vector2.Min(min,screen);max=Vector2.Max(max,screen);
            }
            // Pads 12 pixels on each side and clamps to the screen. Example: corners spanning
            // (100.4, 50.7) to (500.2, 300.1) give left 88, bottom 38, right 513 and top 313, a
            // 425×275 rectangle.
            int left=Mathf.Clamp(Mathf.FloorToInt(min.x)-12,0,Screen.width);
            int bottom=Mathf.Clamp(Mathf.FloorToInt(min.y)-12,0,Screen.height);
            int right=Mathf.Clamp(Mathf.CeilToInt(max.x)+12,0,Screen.width);
            int top=Mathf.Clamp(Mathf.CeilToInt(max.y)+12,0,Screen.height);
            // A panel fully off-screen collapses to zero width or height after clamping, which is
            // reported as an error instead of returning an empty rectangle.
            if(right<=left||top<=bottom)throw new InvalidOperationException("Gallery panel is outside the visible screen.");
            return new RectInt(left,bottom,right-left,top-bottom);
        }
        /// <summary>
        /// Coroutine that saves one JPG per gallery page into a new timestamped folder. The
        /// generation argument must match _galleryExportGeneration. A newer export or a closed
        /// gallery ends this run at the next check. Any failure closes the gallery and stops the
        /// export.
        /// </summary>
        IEnumerator ExportGalleryScreenshots(int generation){
            string folder=Path.Combine(Paths.ConfigPath,"BeltaRa","UI Gallery",
                DateTime.Now.ToString("yyyyMMdd_HHmmss_fff"));bool export=false;
            try{Directory.CreateDirectory(folder);export=true;}
            catch(Exception error){Log.LogError("Gallery export failed: "+error);}
            if(!export){CloseGallery();yield break;}
            for(int page=0;page<GalleryPageCount;page++){
                if(!GalleryActive||generation!=_galleryExportGeneration)yield break;
                // After showing a page, it waits across two end-of-frame points so the new layout
                // is drawn before pixels are read.
                ShowGalleryPage(page);yield return null;
                yield return new WaitForEndOfFrame();yield return null;
                yield return new WaitForEndOfFrame();
                // Capture waits while the console is visible so the console does not appear in the
                // screenshot.
                while(GalleryActive&&generation==_galleryExportGeneration
                    &&global::Console.IsVisible()){yield return null;yield return new WaitForEndOfFrame();}
                if(!GalleryActive||generation!=_galleryExportGeneration)yield break;
                bool captured=false;Texture2D texture=null;
                try{
                    var bounds=GalleryCaptureBounds();
                    texture=new Texture2D(bounds.width,bounds.height,TextureFormat.RGB24,false);
                    // ReadPixels copies from the frame that was just rendered. Screen-space points
                    // from GalleryCaptureBounds use the same bottom-left origin, so the rectangle
                    // needs no flipping.
                    texture.ReadPixels(new Rect(bounds.x,bounds.y,bounds.width,bounds.height),0,0);
                    texture.Apply(false,false);
                    // Files are named with a two-digit page number and the page's entry in
                    // GalleryScreenshotNames, for example "01_" plus that name, encoded at JPG
                    // quality 88.
                    File.WriteAllBytes(Path.Combine(folder,(page+1).ToString("00")+"_"
                        +GalleryScreenshotNames[page]+".jpg"),texture.EncodeToJPG(88));
                    captured=true;
                }catch(Exception error){Log.LogError("Gallery screenshot failed: "+error);}
                finally{if(texture!=null)UnityEngine.Object.Destroy(texture);}
                if(!captured){CloseGallery();yield break;}
            }
            string message="Gallery screenshots saved to "+folder;Log.LogInfo(message);
            global::Console.instance?.AddString(message);CloseGallery();
        }
        /// <summary>
        /// Shows progress only while contributions fall short. For example, 1200 of 5000 formats as
        /// "1,200 / 5,000", and once met it shows just "5,000". Separators follow the current
        /// culture.
        /// </summary>
        static string NativeRequirementQuantity(int contributed,int required)=>contributed<required?contributed.ToString("N0")+" / "+required.ToString("N0"):required.ToString("N0");
        /// <summary>
        /// Any status not listed, including unmet requirements, falls back to "Bounty requirements
        /// not met".
        /// </summary>
        static string TradeMessage(TradeCheck check)=>check.Status switch{TradeStatus.Settling=>"Waiting for bounty settlement",
            TradeStatus.Waiting=>"Waiting for the server",
            TradeStatus.Cooldown=>"Next trade in "+FormatCooldown(check.RemainingCooldownTicks),TradeStatus.MissingItem=>"Missing item prefab: "+check.Prefab,
            TradeStatus.MissingReward=>"Missing reward prefab: "+check.Prefab,TradeStatus.Postage=>"Not enough coins for postage.",
            TradeStatus.Ready=>"Ready to submit",_=>"Bounty requirements not met",};
        /// <summary>
        /// Unlike TradeMessage, an unlisted purchase status throws instead of falling back to a
        /// default text.
        /// </summary>
        static string PurchaseMessage(PurchaseStatus status){
            switch(status){
                case PurchaseStatus.Waiting:return "Waiting for server economy state.";
                case PurchaseStatus.InvalidListing:return "Invalid or unavailable listing.";
                case PurchaseStatus.NotOffered:return "Item not offered this refresh.";
                case PurchaseStatus.BountyReserved:return "Requested by your current bounty. Temporarily unavailable.";
                case PurchaseStatus.OutOfStock:return "OUT OF STOCK: Restocks hourly.";
                case PurchaseStatus.QuantityTooLarge:return "Quantity too large.";
                case PurchaseStatus.MissingCoins:return "Coins item unavailable.";
                case PurchaseStatus.InsufficientCoins:return "Not enough Coins.";
                case PurchaseStatus.Ready:return "Ready to purchase.";
                default:throw new ArgumentOutOfRangeException(nameof(status));
            }
        }
        /// <summary>
        /// Both troll trophy prefabs share one fixed label. Otherwise the label comes from the
        /// item's shared name through Localization. It falls back to the prefab name when ObjectDB,
        /// the item, its data or Localization is missing, or when localization returns an
        /// unresolved "$" key.
        /// </summary>
        static string ItemLabel(string prefab){
            if(string.IsNullOrEmpty(prefab))return "";
            if(prefab=="TrophyForestTroll"||prefab=="TrophyTroll")return "Troll Trophy";
            var item=ObjectDB.instance==null?null:ObjectDB.instance.GetItemPrefab(prefab);
            var drop=item==null?null:item.GetComponent<ItemDrop>();
            string key=drop==null||drop.m_itemData==null?null:drop.m_itemData.m_shared.m_name;
            if(string.IsNullOrEmpty(key)||Localization.instance==null)return prefab;
            string localized=Localization.instance.Localize(key);
            return string.IsNullOrEmpty(localized)||localized.StartsWith("$",StringComparison.Ordinal)?prefab:localized;
        }
        /// <summary>
        /// Covers 1 through 7, matching the highest tier of 7 that MenuHighestUnlockedTier can
        /// return; anything else shows "?".
        /// </summary>
        static string ToRoman(int n){
            switch(n){
                case 1:return "I";
                case 2:return "II";
                case 3:return "III";
                case 4:return "IV";
                case 5:return "V";
                case 6:return "VI";
                case 7:return "VII";
                default:return "?";
            }
        }

        /// <summary>
        /// Sets the event title, detail and expiry time, then plays the matching sound. An unknown
        /// notice throws before the detail or expiry is touched.
        /// </summary>
        void PushNotice(Notice notice,string detail,float seconds){
            string sound;switch(notice){
            case Notice.OrdersRefreshed:_eventTitle="ORDERS REFRESHED";sound=CoinSound;break;
            case Notice.BountyReady:_eventTitle="BOUNTY READY";sound=CoinSound;break;
            case Notice.MerchantUpgraded:_eventTitle="MERCHANT UPGRADED";sound=UpgradeSound;break;
            default:throw new ArgumentOutOfRangeException(nameof(notice));}
            _eventDetail=detail;_eventUntil=Time.unscaledTime+seconds;PlayMerchantSound(sound);
        }

        /// <summary>
        /// Tries the requested sound prefab, then CoinSound, then FallbackSound. The first prefab
        /// whose ZSFX holds a non-empty m_audioClips array, read by reflection, plays its first
        /// clip at the player's position at volume 0.35. A missing AudioSource type or
        /// PlayClipAtPoint overload stops the search entirely. Any exception is logged as a warning
        /// and never propagates.
        /// </summary>
        static void PlayMerchantSound(string prefabName){
            try{
                if(ZNetScene.instance==null||Player.m_localPlayer==null)return;
                foreach(var candidate in new[]{prefabName,CoinSound,FallbackSound}){
                    var prefab=ZNetScene.instance.GetPrefab(candidate);
                    if(prefab==null)continue;
                    var effect=prefab.GetComponentInChildren<ZSFX>(true);
                    if(effect==null)continue;
                    var clips=effect.GetType().GetField("m_audioClips",System.Reflection.BindingFlags.Instance|System.Reflection.BindingFlags.Public|System.Reflection.BindingFlags.NonPublic)?.GetValue(effect) as Array;
                    if(clips==null||clips.Length==0)continue;
                    var audioSource=Type.GetType("UnityEngine.AudioSource, UnityEngine.AudioModule");
                    if(audioSource==null){Log.LogWarning("UnityEngine.AudioModule not available for merchant sounds");return;}
                    var play=audioSource.GetMethods(System.Reflection.BindingFlags.Public|System.Reflection.BindingFlags.Static)
                        .FirstOrDefault(m=>m.Name=="PlayClipAtPoint"&&m.GetParameters().Length==3);
                    if(play==null){Log.LogWarning("AudioSource.PlayClipAtPoint overload unavailable");return;}
                    play.Invoke(null,new object[]{clips.GetValue(0),Player.m_localPlayer.transform.position,0.35f});
                    return;
                }
                Log.LogWarning("No usable merchant notification SFX: "+prefabName);
            }catch(Exception error){Log.LogWarning("Merchant notification sound unavailable: "+error);}
        }
        /// <summary>
        /// Builds the modal for the active dialog and checks confirmations against current state
        /// first. A stale upgrade closes with a message. A settlement whose contract changed, or
        /// whose recorded payment no longer matches exactly, is replaced by the StaleOffer dialog.
        /// The gallery skips the settlement check.
        /// </summary>
        void BuildPrompt(Transform root){
            if(!IsMenuOpen||MenuState==null||IsLeaderboard)return;
            switch(_navigation.ActiveDialog){
                case MenuDialog.Cart:BuildNativeCartConfirmation(root);break;
                case MenuDialog.Contributions:BuildContributionPicker(root);break;
                case MenuDialog.Upgrade:
                    if(!UpgradeConfirmationCurrent(MenuState.FindMerchant(_merchant))){
                        _navigation.Set(MenuDialog.Upgrade,false);
                        _tradeMessage="Merchant development changed. Review the current upgrade.";
                        _nativeDirty=true;
                    }else BuildNativeUpgradeConfirmation(root);
                    break;
                case MenuDialog.Settlement:
                    if(!GalleryActive&&(!BountyOffer.SameContract(MenuContract(),_confirmedContract)
                         ||!BountyValidation.HasExactPayment(MenuAssignment(),_confirmedContract,_confirmedAmounts))){
                        _navigation.Set(MenuDialog.Settlement,false);
                        _confirmedContract=null;_confirmedAmounts=null;_staleOfferRefundFailed=false;
                        _navigation.Set(MenuDialog.StaleOffer,true);
                        BuildNativeStaleOffer(root);
                    }else BuildNativeTradeConfirmation(root);
                    break;
                case MenuDialog.StaleOffer:BuildNativeStaleOffer(root);break;
            }
        }
        /// <summary>
        /// The wording depends on _staleOfferRefundFailed. Confirming clears the dialog, refreshes
        /// the stored contract from current state and clears the trade message.
        /// </summary>
        void BuildNativeStaleOffer(Transform root){
            var modal=AddModal(root,"Bounty Updated",new Rect(205f,0f,450f,209f));
            NorroLor.UI.AddText(modal,new Rect(26f,57f,398f,78f),_staleOfferRefundFailed
                ?"Your trade has been cancelled. Some materials could not be returned. Contact the server admin."
                :"Your trade has been cancelled and inventory contents returned",17,
                alignment:TextAnchor.MiddleCenter);
            var okay=NativeDialogSingleAction(modal,450f,209f,()=>{
                _navigation.Set(MenuDialog.StaleOffer,false);
                _contract=MenuContract();_tradeMessage=null;
            },"Confirm");
            // The helper is called with "Confirm"; its label is then overwritten with "Okay" in
            // both legacy and TextMeshPro text. Upper-case and small-caps styles are removed so
            // the word shows as typed.
            if(okay!=null){
                foreach(var text in okay.GetComponentsInChildren<Text>(true))text.text="Okay";
                foreach(var x in okay.GetComponentsInChildren<TMPro.TMP_Text>(true)){
                    x.fontStyle&=~(TMPro.FontStyles.UpperCase|TMPro.FontStyles.SmallCaps);
                    x.text="Okay";
                }
            }
        }

        UnityEngine.UI.Button NativeAccountingConfirmation(Transform root,string title,
            IEnumerable<KeyValuePair<string,long>> changes,Action cancel,Action execute,
            bool enabled,bool includePostage=false,bool receivedOnly=false){
            // Sums changes per item and sign, so gains and losses of the same item stay on
            // separate rows; receivedOnly keeps gains only. Rows sort with Coins first, then gains
            // before losses, then larger amounts first, then by label. Example, assuming labels
            // read as the names: Wood −10, Wood +5, Coins +20, Stone +5 gives Coins +20, Stone +5,
            // Wood +5, Wood −10.
            var entries=changes.Where(x=>receivedOnly?x.Value>0:x.Value!=0)
                .GroupBy(x=>new{x.Key,Positive=x.Value>0})
                .Select(g=>new KeyValuePair<string,long>(g.Key.Key,g.Sum(x=>x.Value)))
                .Where(x=>x.Value!=0).OrderBy(x=>x.Key=="Coins"?0:1).ThenBy(x=>x.Value<=0?1:0)
                .ThenByDescending(x=>Math.Abs(x.Value)).ThenBy(x=>ItemLabel(x.Key),StringComparer.OrdinalIgnoreCase).ToArray();
            bool addPostage=includePostage&&MenuMailMode;
            // When postage applies and no coin row exists, a zero Coins row is inserted so the
            // postage row has a coin row to follow.
            if(addPostage&&entries.All(x=>x.Key!="Coins"))entries=new[]{new KeyValuePair<string,long>("Coins",0)}.Concat(entries).ToArray();
            int coinRows=entries.Count(x=>x.Key=="Coins"),rowCount=entries.Length+(addPostage?1:0);
            // Visible row height is clamped between 68 and 450. The scroll content keeps the full
            // unclamped height so extra rows scroll.
            float rowsHeight=Mathf.Clamp(rowCount*ShopRowHeight+4f,68f,450f),rowsY=68.5f,height=rowsY+rowsHeight+NativeDialogFooterHeight;
            var modal=AddModal(root,title,new Rect(235f,0f,ConfirmationWidth,height));
            var rows=AddScroll(modal,new Rect(NativeUpgradeRightPadding,rowsY,ConfirmationContentWidth,rowsHeight),
                rowCount*ShopRowHeight+4f,"accounting_"+title);
            for(int i=0;i<entries.Length;i++){var pair=entries[i];
                var delta=NorroLor.UI.NativeSignedQuantity(pair.Value,true,"N0");
                // Rows after the coin rows move down one slot, leaving index coinRows for postage.
                // Example: with one coin row and three entries, items sit at 0, 2 and 3, and
                // postage goes at 1.
                int rowIndex=addPostage&&i>=coinRows?i+1:i;
                NativeConfirmationItem(rows,rowIndex,pair.Key,delta);
            }
            if(addPostage){
                var icon=Jotunn.Managers.GUIManager.Instance.GetSprite("mail");
                if(icon==null)icon=NorroLor.UI.NativeSprite("mail",ref _mailSprite);
                // Postage shows as zero coins when restrictions are removed.
                NativeConfirmationItem(rows,coinRows,null,NorroLor.UI.NativeSignedQuantity(MenuRestrictionsRemoved?0:-Postage,true,"N0")+" coins",false,PostageLabel,icon);
            }
            // Received-only summaries offer a single Okay action. Otherwise Confirm is disabled
            // when postage is due and CanPayPostage is false; a null result does not disable it.
            if(receivedOnly)return NativeDialogSingleAction(modal,ConfirmationWidth,height,execute,"Okay");
            return NativeDialogActions(modal,ConfirmationWidth,height,cancel,execute,enabled&&(!addPostage||CanPayPostage!=false),"Confirm");
        }
        /// <summary>
        /// Places row index at y = 2 + index × ShopRowHeight. Upgrade rows use the wider upgrade
        /// paddings. The quantity text is right-aligned, accepts rich text and may overflow
        /// horizontally rather than wrap. An explicit label and icon replace the item lookup, as in
        /// the postage row.
        /// </summary>
        static void NativeConfirmationItem(Transform rows,int index,string prefab,string valueText,bool upgrade=false,string label=null,Sprite icon=null){
            float x=upgrade?NativeUpgradeLeftPadding:7f,rightPadding=upgrade?NativeUpgradeRightPadding:9f;
            var row=AddItemRow(rows,new Rect(4f,2+index*ShopRowHeight,ConfirmationRowWidth,32f),prefab,label??ItemLabel(prefab),"",
                false,x,rightPadding,false);
            if(icon!=null)NorroLor.UI.AddSprite(row,new Rect(x,2f,28f,28f),icon);
            var quantity=NorroLor.UI.AddText(row,new Rect(196f-rightPadding,0,136,32),valueText,17,alignment:TextAnchor.MiddleRight);
            quantity.supportRichText=true;quantity.resizeTextForBestFit=false;quantity.horizontalOverflow=HorizontalWrapMode.Overflow;
        }
    }
}
