using System.Linq;
using UnityEngine;

namespace BeltaRa
{
    /// <summary>
    /// Dresses the figure at a merchant's trader terminal from the Appearance tuning: the gear,
    /// hair and beard prefabs hang under one "MerchantFigure" child, turned by Facing and raised
    /// by HeightOffset. The terminal also gets the MerchantName that speaks for it.
    /// </summary>
    public sealed class MerchantVisualController : MonoBehaviour
    {
        public string MerchantId;
        public bool Upgrade;

        private void Start()
        {
            if (Upgrade || !MerchantIdentity.TryParse(MerchantId, out MerchantId id)) return;
            Tuning.AppearanceDefinition look = Tuning.Appearance.Merchants.FirstOrDefault(x => x.Id == id);
            if (look == null) return;
            if (GetComponent<MerchantName>() == null) gameObject.AddComponent<MerchantName>().DisplayName = MerchantId + " Trader";
            Transform old = transform.Find("MerchantFigure");
            if (old != null) Destroy(old.gameObject);
            // Built inactive, so the worn copies of item prefabs never wake as networked items:
            // their ZNetView and ItemDrop go before the figure is shown.
            GameObject figure = new GameObject("MerchantFigure");
            figure.SetActive(false);
            figure.transform.SetParent(transform, false);
            figure.transform.localPosition = Vector3.up * look.HeightOffset;
            figure.transform.localRotation = Quaternion.Euler(0f, look.Facing, 0f);
            foreach (string part in new[] { look.Chest, look.Legs, look.Helmet, look.Cape, look.RightHand, look.LeftHand, look.Hair, look.Beard })
            {
                GameObject prefab = string.IsNullOrEmpty(part) || ObjectDB.instance == null ? null : ObjectDB.instance.GetItemPrefab(part);
                if (prefab == null) continue;
                GameObject worn = Instantiate(prefab, figure.transform, false);
                worn.name = part;
                foreach (ItemDrop drop in worn.GetComponentsInChildren<ItemDrop>(true)) DestroyImmediate(drop);
                foreach (ZNetView view in worn.GetComponentsInChildren<ZNetView>(true)) DestroyImmediate(view);
            }
            figure.SetActive(true);
        }
    }

    // Speaks a dialogue line over the merchant and clears it.
    public sealed class MerchantName : MonoBehaviour
    {
        public string DisplayName;

        internal void Speak(string text)
        {
            if (Chat.instance != null) Chat.instance.SetNpcText(gameObject, Vector3.up * 1.45f, 15f, 4.5f, DisplayName, text, false);
        }

        internal void ClearSpeech()
        {
            if (Chat.instance != null) Chat.instance.ClearNpcText(gameObject);
        }
    }
}
