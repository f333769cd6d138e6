/*
 * Implements IAPInterface over the BazaarIAB plugin. InitData keeps the Lua store table, starts
 * the plugin and collects the product keys. When the plugin reports billing support, those keys
 * are queried, and a successful query stores the sku details and calls the Lua OnInitSuccess. Buy
 * starts a purchase; the plugin's success or failure event reaches Lua through
 * OnStorePurchaseEvent, and ConfirmPendingPurchase consumes the product afterwards. Event handlers
 * are attached only while the component is enabled.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using BazaarPlugin;
using UnityEngine;
using XLua;

public class IAPBazaar : MonoBehaviour, IAPInterface {
    /// <summary>
    /// The Lua store table. Every callback looks its function up here by name.
    /// </summary>
    private LuaTable m_gameIap = null;

    private string currentKey = string.Empty;

    private bool inited = false;
    private bool m_getShopData = false;
    private List<BazaarSkuInfo> m_skuList;
    private List<string> skuNameList;

    public IAPBazaar() { }

    public void InitData(LuaTable gameIap, LuaTable aproductCfg) {
        m_gameIap = gameIap;
        // A repeat call only replaces the Lua table. If the inventory has already arrived, success
        // is reported at once; otherwise the pending query reports to the new table.
        if (inited) {
            if (m_getShopData) {
                var func = m_gameIap.Get<string, LuaFunction>("OnInitSuccess");
                if (func != null) func.Action(m_gameIap);
            }

            return;
        }

        string base64EncodedPublicKey = "YOUR_BAZAAR_PUBLIC_KEY";
        BazaarIAB.init(base64EncodedPublicKey);

        var uniqueSkus = new Dictionary<string, string>();
        // Two config entries with the same productKey give one sku in the query.
        aproductCfg.ForEach<int, LuaTable>((key, pInfo) => {
            var sku = pInfo.Get<string, string>("productKey");
            if (!uniqueSkus.ContainsKey(sku))
                uniqueSkus.Add(sku, sku);
        });

        skuNameList = new List<string>(uniqueSkus.Keys);

        inited = true;
    }

    public void ConfirmPendingPurchase(string key) {
        Debug.Log("Confirming purchase of " + key);
        BazaarIAB.consumeProduct(key);
    }

    public void GetProductInfo(string key, LuaTable info) {
        // m_skuList is set only by a successful inventory query. With no matching sku, info is
        // left unchanged.
        foreach (var sku in m_skuList)
            if (sku.ProductId.Equals(key)) {
                info.Set("localPrice", sku.Price);
                info.Set("isValid", true);
                return;
            }
    }

    public void Buy(string key) {
        // Kept because the failure event carries only an error string and no product id.
        currentKey = key;
        Debug.Log("start Buy " + key);
        BazaarIAB.purchaseProduct(key);
    }

    private void OnEnable() {
        // Listen to all events for illustration purposes
        IABEventManager.billingSupportedEvent += billingSupportedEvent;
        IABEventManager.billingNotSupportedEvent += billingNotSupportedEvent;
        IABEventManager.queryInventorySucceededEvent += queryInventorySucceededEvent;
        IABEventManager.queryInventoryFailedEvent += queryInventoryFailedEvent;
        IABEventManager.purchaseSucceededEvent += purchaseSucceededEvent;
        IABEventManager.purchaseFailedEvent += purchaseFailedEvent;
        IABEventManager.consumePurchaseSucceededEvent += consumePurchaseSucceededEvent;
        IABEventManager.consumePurchaseFailedEvent += consumePurchaseFailedEvent;
    }

    private void OnDisable() {
        // Remove all event handlers
        IABEventManager.billingSupportedEvent -= billingSupportedEvent;
        IABEventManager.billingNotSupportedEvent -= billingNotSupportedEvent;
        IABEventManager.queryInventorySucceededEvent -= queryInventorySucceededEvent;
        IABEventManager.queryInventoryFailedEvent -= queryInventoryFailedEvent;
        IABEventManager.purchaseSucceededEvent -= purchaseSucceededEvent;
        IABEventManager.purchaseFailedEvent -= purchaseFailedEvent;
        IABEventManager.consumePurchaseSucceededEvent -= consumePurchaseSucceededEvent;
        IABEventManager.consumePurchaseFailedEvent -= consumePurchaseFailedEvent;
    }

    private void billingSupportedEvent() {
        Debug.Log("billingSupportedEvent");
        // The inventory query waits until billing support is confirmed.
        BazaarIAB.queryInventory(skuNameList.ToArray());
    }

    private void billingNotSupportedEvent(string error) {
        Debug.Log("billingNotSupportedEvent: " + error);
    }

    private void queryInventorySucceededEvent(List<BazaarPurchase> purchases, List<BazaarSkuInfo> skus) {
        m_getShopData = true;
        m_skuList = skus;

        var func = m_gameIap.Get<string, LuaFunction>("OnInitSuccess");
        if (func != null) func.Action(m_gameIap);

        Debug.Log(string.Format("queryInventorySucceededEvent. total purchases: {0}, total skus: {1}", purchases.Count, skus.Count));
        for (var i = 0; i < purchases.Count; i++) Debug.Log(purchases[i].ToString());
        Debug.Log("-----------------------------");

        for (var i = 0; i < skus.Count; i++) Debug.Log(skus[i].ToString());
    }

    private void queryInventoryFailedEvent(string error) {
        Debug.Log("queryInventoryFailedEvent: " + error);
    }

    private void purchaseSucceededEvent(BazaarPurchase purchase) {
        Debug.Log("purchaseSucceededEvent: " + purchase);
        // The receipt is the purchase's original JSON, UTF-8 encoded and then Base64 encoded.
        // Event type 1 means success, with quantity 1.
        var plainTextBytes = Encoding.UTF8.GetBytes(purchase.OriginalJson);
        OnPurchaseEvent(purchase.ProductId, 1, 1, Convert.ToBase64String(plainTextBytes), purchase.Signature);
    }

    private void purchaseFailedEvent(string error) {
        Debug.Log("purchaseFailedEvent: " + error);
        // Event type 2 means failure. It reports the most recent key passed to Buy.
        OnPurchaseEvent(currentKey, 2, 1, string.Empty, string.Empty);
    }

    private void consumePurchaseSucceededEvent(BazaarPurchase purchase) {
        Debug.Log("consumePurchaseSucceededEvent: " + purchase);
    }

    private void consumePurchaseFailedEvent(string error) {
        Debug.Log("consumePurchaseFailedEvent: " + error);
    }

    private void OnPurchaseEvent(string productId, int eventType, int quantity, string receipt, string signature) {
        var func = m_gameIap.Get<string, LuaFunction>("OnStorePurchaseEvent");
        if (func != null) {
            // Null strings are swapped for empty ones before they are passed to Lua.
            if (signature == null) signature = string.Empty;
            if (receipt == null) receipt = string.Empty;
            func.Action(m_gameIap, productId, eventType, quantity, receipt, signature);
        }
    }
}
