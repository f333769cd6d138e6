using System;
using UnityEngine;
using UnityEngine.Purchasing;
using UnityEngine.Purchasing.Extension;
using UnityEngine.Purchasing.Security;
using XLua;

public class IAPUnity : MonoBehaviour, IStoreListener, IAPInterface
{
    private LuaTable m_gameIap = null;

    private CrossPlatformValidator validator;
    private IStoreController m_Controller;

    public IAPUnity()
    {
        
    }

    public void InitData(LuaTable gameIap, LuaTable aproductCfg)
    {
        m_gameIap = gameIap;

        StandardPurchasingModule module = StandardPurchasingModule.Instance();
        module.useFakeStoreUIMode = FakeStoreUIMode.StandardUser;
        var builder = ConfigurationBuilder.Instance(module, new IPurchasingModule[] { });
        
        aproductCfg.ForEach<int, LuaTable>((key, pInfo) =>
        {
            string productKey = pInfo.Get<string, string>("productKey");
            string type = pInfo.Get<string, string>("type");
            int baseNum = pInfo.Get<string, int>("baseNum");
            int firstExtraNum = pInfo.Get<string, int>("firstExtraNum");
            int slot = pInfo.Get<string, int>("slot");
            float price = pInfo.Get<string, float>("price");

            builder.AddProduct(productKey, ProductType.Consumable);
        });

        validator = new CrossPlatformValidator(GooglePlayTangle.Data(), AppleTangle.Data(), UnityChannelTangle.Data(), Application.identifier);

        UnityPurchasing.Initialize(this, builder);
    }

    /// <summary>
    /// 初始化
    /// </summary>
    /// <param name="controller"></param>
    /// <param name="extensions"></param>
    public void OnInitialized(IStoreController controller, IExtensionProvider extensions)
    {
        m_Controller = controller;
        
        Debug.Log("Iap init success:");

        Debug.Log("Available items:");
        foreach (var item in controller.products.all)
        {
            if (item.availableToPurchase)
            {
                Debug.Log(
                    string.Join(" - ",
                        new[]{item.metadata.localizedTitle,
                            item.metadata.localizedDescription,
                            item.metadata.isoCurrencyCode,
                            item.metadata.localizedPrice.ToString(),
                            item.metadata.localizedPriceString,
                            item.transactionID,
                            item.receipt}));
            }
        }

        XLua.LuaFunction luaFunc = m_gameIap.Get<string, XLua.LuaFunction>("OnInitSuccess");
        if(luaFunc != null)
        {
            luaFunc.Action<LuaTable, ProductCollection>(m_gameIap, controller.products);
        }

    }

    public void GetProductInfo(string key, LuaTable info)
    {
        
        Product item = m_Controller.products.WithID(key);
        if(item != null)
        {
            var localizedTitle = item.metadata.localizedTitle;
            var localizedDescription = item.metadata.localizedDescription;
            var localizedPriceString = item.metadata.localizedPriceString;
            var localPrice = (double) item.metadata.localizedPrice;
            var valid = item.availableToPurchase;
            
            info.Set("localTitle", localizedTitle);
            info.Set("localDesc", localizedDescription);
            info.Set("localPrice", localizedPriceString);
            info.Set("price", localPrice);
            info.Set("isValid", valid);
        }
    }

    /// <summary>
    /// 初始化失败
    /// </summary>
    /// <param name="error"></param>
    public void OnInitializeFailed(InitializationFailureReason error)
    {
        Debug.Log("Iap init faile: "+ error);
        switch (error)
        {
            case InitializationFailureReason.AppNotKnown:
                break;
            case InitializationFailureReason.PurchasingUnavailable:
                break;
            case InitializationFailureReason.NoProductsAvailable:
                break;
            default:
                break;
        }
    }

    /// <summary>
    /// 处理购买成功
    /// </summary>
    /// <param name="e"></param>
    /// <returns></returns>
    public PurchaseProcessingResult ProcessPurchase(PurchaseEventArgs e)
    {
        try
        {
#if (UNITY_ANDROID || UNITY_IOS || UNITY_STANDALONE_OSX) && !UNITY_EDITOR
            validator.Validate(e.purchasedProduct.receipt);
#endif
            var unifiedReceipt = JsonUtility.FromJson<UnifiedReceipt>(e.purchasedProduct.receipt);
            string signature = string.Empty;
            string json = string.Empty;
            if (unifiedReceipt != null && !string.IsNullOrEmpty(unifiedReceipt.Payload))
            {
                var unityChannelPurchaseReceipt = JsonUtility.FromJson<UnityChannelPurchaseReceipt>(unifiedReceipt.Payload);
                signature = unityChannelPurchaseReceipt.signature;
                json = unityChannelPurchaseReceipt.json;
            }
            
            //增加购买调用事件
            OnPurchaseEvent(e.purchasedProduct.definition.id, 1, 1, json, signature);
        }
        catch (IAPSecurityException)
        {
            return PurchaseProcessingResult.Complete;
        }

        return PurchaseProcessingResult.Pending;
    }
    public void ConfirmPendingPurchase(string key)
    {
        Product item = m_Controller.products.WithID(key);
        Debug.Log("Confirming purchase of " + key);
        m_Controller.ConfirmPendingPurchase(item);
    }
    public void OnPurchaseFailed(Product product, PurchaseFailureReason failureReason)
    {
        int reason = 2;
        switch (failureReason)
        {
            case PurchaseFailureReason.PurchasingUnavailable:
                break;
            case PurchaseFailureReason.ExistingPurchasePending:
                break;
            case PurchaseFailureReason.ProductUnavailable:
                break;
            case PurchaseFailureReason.SignatureInvalid:
                break;
            case PurchaseFailureReason.UserCancelled:
                reason = 4;
                break;
            case PurchaseFailureReason.PaymentDeclined:
                break;
            case PurchaseFailureReason.DuplicateTransaction:
                break;
            case PurchaseFailureReason.Unknown:
                break;
        }
        
        //增加购买调用事件
        OnPurchaseEvent(product.definition.id, reason, 1, string.Empty, string.Empty);
    }

    public void Buy(string key)
    {
        if (m_Controller != null)
        {
            Debug.Log("start Buy " + key);
            var product = m_Controller.products.WithID(key);
            if(product != null && product.availableToPurchase)
            {
                Debug.Log("#############start purchase");
                m_Controller.InitiatePurchase(product);
            }
        }
    }

    private void OnPurchaseEvent(string productId, int eventType, int quantity, string receipt, string signature)
    {
        XLua.LuaFunction luaFunc = m_gameIap.Get<string, XLua.LuaFunction>("OnStorePurchaseEvent");
        if (null != luaFunc)
        {
            var encodedReceipt = string.Empty;
            
                if (receipt != null)
                {
                    var plainTextBytes = System.Text.Encoding.UTF8.GetBytes(receipt);
                    encodedReceipt = System.Convert.ToBase64String(plainTextBytes);
                }
            
            if (signature == null)
            {
                signature = string.Empty;
            }
            
            luaFunc.Action<LuaTable, string, int, int, string, string>(m_gameIap, productId, eventType, quantity, encodedReceipt, signature);
        }
    }
}
