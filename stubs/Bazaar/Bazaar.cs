// Stand-in for the Cafe Bazaar billing plugin (BazaarPlugin): a local store that declines payment unless a test pays; events arrive on a later frame.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using UnityEngine;

namespace BazaarPlugin
{
    public class BazaarSkuInfo
    {
        public string ProductId { get; internal set; }
        /// <summary>The stand-in store has no price list: empty.</summary>
        public string Price { get; } = string.Empty;

        public override string ToString() { return "<BazaarSkuInfo> " + ProductId; }
    }

    public class BazaarPurchase
    {
        public string ProductId { get; internal set; }
        public string OriginalJson { get; internal set; }
        /// <summary>
        /// Signature is always empty here, while the real plugin carries the store's signature for
        /// the purchase data.
        /// </summary>
        public string Signature { get; } = string.Empty;

        public override string ToString() { return "<BazaarPurchase> " + OriginalJson; }
    }

    public static class IABEventManager
    {
        public static Action billingSupportedEvent;
        public static Action<string> billingNotSupportedEvent;
        public static Action<List<BazaarPurchase>, List<BazaarSkuInfo>> queryInventorySucceededEvent;
        public static Action<string> queryInventoryFailedEvent;
        public static Action<BazaarPurchase> purchaseSucceededEvent;
        public static Action<string> purchaseFailedEvent;
        public static Action<BazaarPurchase> consumePurchaseSucceededEvent;
        public static Action<string> consumePurchaseFailedEvent;
    }

    public static class BazaarIAB
    {
        /// <summary>The test switch: unpaid purchases fail.</summary>
        public static bool paid;
        private static bool s_inited;
        private static readonly Dictionary<string, BazaarPurchase> s_owned = new Dictionary<string, BazaarPurchase>();
        private static readonly HashSet<string> s_inventory = new HashSet<string>();

        public static void init(string publicKey)
        {
            SdkCallbacks.Later(() =>
            {
                s_inited = !string.IsNullOrEmpty(publicKey);
                if (s_inited) IABEventManager.billingSupportedEvent?.Invoke();
                else IABEventManager.billingNotSupportedEvent?.Invoke("no public key");
            });
        }

        public static void queryInventory(string[] skus)
        {
            SdkCallbacks.Later(() =>
            {
                if (!s_inited) IABEventManager.queryInventoryFailedEvent?.Invoke("billing is not initialized");
                else
                {
                    s_inventory.UnionWith(skus);
                    // Each SKU asked for comes back with only its id, whether or not it exists,
                    // unlike the real store, which also returns details such as price and title.
                    IABEventManager.queryInventorySucceededEvent?.Invoke(s_owned.Values.ToList(), skus.Select(s => new BazaarSkuInfo { ProductId = s }).ToList());
                }
            });
        }

        /// <summary>Only a product of the inventory asked for can be bought; one bought and not consumed cannot be bought again.</summary>
        public static void purchaseProduct(string sku)
        {
            SdkCallbacks.Later(() =>
            {
                if (!s_inited) IABEventManager.purchaseFailedEvent?.Invoke("billing is not initialized");
                else if (!s_inventory.Contains(sku)) IABEventManager.purchaseFailedEvent?.Invoke("item unavailable: " + sku);
                else if (s_owned.ContainsKey(sku)) IABEventManager.purchaseFailedEvent?.Invoke("item already owned: " + sku);
                else if (!paid) IABEventManager.purchaseFailedEvent?.Invoke("payment declined");
                else
                {
                    // The purchase JSON is built locally and holds only an order id, the product
                    // id and the purchase time.
                    var order = JsonSerializer.Serialize(new { orderId = Guid.NewGuid().ToString("N"), productId = sku, purchaseTime = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() });
                    var purchase = s_owned[sku] = new BazaarPurchase { ProductId = sku, OriginalJson = order };
                    IABEventManager.purchaseSucceededEvent?.Invoke(purchase);
                }
            });
        }

        public static void consumeProduct(string sku)
        {
            SdkCallbacks.Later(() =>
            {
                if (s_owned.Remove(sku, out var purchase)) IABEventManager.consumePurchaseSucceededEvent?.Invoke(purchase);
                else IABEventManager.consumePurchaseFailedEvent?.Invoke("item not owned: " + sku);
            });
        }
    }
}
