/*
 * Lua-facing login and purchasing setup for a store service. InitLogin stores a Lua handler table
 * in a static field and immediately calls its OnLoginSuccess with the device's unique identifier.
 * Once the store service initializes, the nested login listener logs in and passes the returned
 * userId to the same Lua function. ConfigureIAP builds a purchasing configuration from the default
 * product catalog and initializes Unity IAP with a listener that only keeps the controller.
 */
using UnityEngine;
using System;
using UnityEngine.UI;
using UnityEngine.Purchasing;
using UnityEngine.Purchasing.Extension;
using UnityEngine.Store;
using XLua;

[LuaCallCSharp]
public class XiaomiLogin : MonoBehaviour
{
    /// <summary>
    /// Static so the nested listener classes, which hold no reference to this component, can reach
    /// the handler; OnDestroy clears it.
    /// </summary>
    static LuaTable s_loginHandler;

    private class StoreListener : IStoreListener
    {
        private IStoreController controller;
        private IExtensionProvider extensions;

        public void OnInitialized(IStoreController controller, IExtensionProvider extensions)
        {
            this.controller = controller;
            this.extensions = extensions;
        }

        public void OnInitializeFailed(InitializationFailureReason error)
        {
        }

        public PurchaseProcessingResult ProcessPurchase(PurchaseEventArgs e)
        {
            // Every purchase is reported Complete straight away, so nothing stays pending for a
            // later confirmation.
            return PurchaseProcessingResult.Complete;
        }

        public void OnPurchaseFailed(Product product, PurchaseFailureReason failureReason)
        {
        }
    }

    private class XiaomiLoginListener : ILoginListener {

        public System.Action initializeIAP;

        public void OnInitialized ()
        {
            Debug.Log ("Initialization succeeded.");
            StoreService.Login (this);
        }

        public void OnInitializeFailed (string message)
        {
            Debug.Log ("Initialization failed.");
        }

        public void OnLogin (UserInfo userInfo)
        {
            Debug.Log (string.Format ("Login successful: userId {0}, userLoginToken {1}, channel {2}", userInfo.userId, userInfo.userLoginToken, userInfo.channel));

            XLua.LuaFunction luaFunc = s_loginHandler.Get<string, XLua.LuaFunction>("OnLoginSuccess");
            if(luaFunc != null)
            {
                luaFunc.Action<string>(userInfo.userId);
            }
        }

        public void OnLoginFailed (string message)
        {
            Debug.Log ("Login failed.");
            // A failed login is retried at once, with no delay and no retry count.
            StoreService.Login (this);
        }
    }

    void Awake()
    {
    }

    void Start()
    {
    }

    // Update is called once per frame
    void Update()
    {
    }

    void OnDestroy()
    {
        s_loginHandler = null;
    }

    public void InitLogin(LuaTable handler)
    {
        s_loginHandler = handler;

        // A handler without an OnLoginSuccess entry is skipped rather than raising.
        XLua.LuaFunction luaFunc = s_loginHandler.Get<string, XLua.LuaFunction>("OnLoginSuccess");
        if (luaFunc != null)
        {
            luaFunc.Action<string>(SystemInfo.deviceUniqueIdentifier);
        }
    }

    public void ConfigureIAP()
    {
        StandardPurchasingModule module = StandardPurchasingModule.Instance();

        var builder = ConfigurationBuilder.Instance(module, new IPurchasingModule[] { });

        ProductCatalog catalog = ProductCatalog.LoadDefaultCatalog();
        foreach (var item in catalog.allProducts)
        {
            // Products with store-specific ids map each id to its store name; products with none
            // are added under their catalog id alone.
            if (item.allStoreIDs.Count > 0)
            {
                var ids = new IDs();
                foreach (var storeID in item.allStoreIDs)
                {
                    ids.Add(storeID.id, new string[] { storeID.store });
                }
                builder.AddProduct(item.id, item.type, ids);
            }
            else
            {
                builder.AddProduct(item.id, item.type);
            }
        }

        StoreListener listener = new StoreListener();
        UnityPurchasing.Initialize(listener, builder);
    }
}
