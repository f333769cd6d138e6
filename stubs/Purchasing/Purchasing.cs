// Stand-in for the Unity IAP SDK (UnityEngine.Purchasing, .Extension, .Security): a local store that lists the configured products and declines payment unless a test pays.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using UnityEngine.Purchasing.Extension;

namespace UnityEngine.Purchasing
{
    public enum ProductType { Consumable, NonConsumable, Subscription }

    public enum FakeStoreUIMode { StandardUser }

    public enum InitializationFailureReason { PurchasingUnavailable, NoProductsAvailable, AppNotKnown }

    public enum PurchaseFailureReason { PurchasingUnavailable, ExistingPurchasePending, ProductUnavailable, SignatureInvalid, UserCancelled, PaymentDeclined, DuplicateTransaction, Unknown }

    public enum PurchaseProcessingResult { Complete, Pending }

    /// <summary>The test switch of the stand-in store: unpaid purchases fail with declineReason.</summary>
    public static class FakeStore
    {
        public static bool paid;
        public static PurchaseFailureReason declineReason = PurchaseFailureReason.PaymentDeclined;
    }

    public sealed class StandardPurchasingModule : IPurchasingModule
    {
        private static readonly StandardPurchasingModule s_instance = new StandardPurchasingModule();

        public static StandardPurchasingModule Instance() { return s_instance; }

        /// <summary>
        /// Only stored, and nothing here reads it. Unity uses it to show the fake store's purchase
        /// dialog in the editor.
        /// </summary>
        public FakeStoreUIMode useFakeStoreUIMode { get; set; }
    }

    public class IDs
    {
        internal readonly Dictionary<string, string> m_byStore = new Dictionary<string, string>();

        public void Add(string id, string[] stores)
        {
            foreach (var store in stores) m_byStore[store] = id;
        }
    }

    public class ConfigurationBuilder
    {
        internal readonly List<ProductDefinition> m_products = new List<ProductDefinition>();

        /// <summary>
        /// The modules are ignored and every builder starts empty; Unity's builder takes its store
        /// from the module.
        /// </summary>
        public static ConfigurationBuilder Instance(IPurchasingModule first, params IPurchasingModule[] rest) { return new ConfigurationBuilder(); }

        public ConfigurationBuilder AddProduct(string id, ProductType type) { return AddProduct(id, type, new IDs()); }

        public ConfigurationBuilder AddProduct(string id, ProductType type, IDs storeIDs)
        {
            m_products.RemoveAll(p => p.id == id);
            m_products.Add(new ProductDefinition { id = id, type = type, storeIDs = storeIDs.m_byStore });
            return this;
        }
    }

    public class ProductDefinition
    {
        public string id { get; internal set; }
        internal ProductType type;
        internal Dictionary<string, string> storeIDs;

        public override string ToString()
        {
            return id + " (" + type + string.Concat(storeIDs.Select(s => ", " + s.Key + "=" + s.Value)) + ")";
        }
    }

    /// <summary>The stand-in store has no price list: a product's title is its id, its price 0.</summary>
    public class ProductMetadata
    {
        public string localizedTitle { get; internal set; }
        public string localizedDescription { get; } = string.Empty;
        public string isoCurrencyCode { get; } = string.Empty;
        public decimal localizedPrice { get; }
        public string localizedPriceString { get; } = string.Empty;
    }

    public class Product
    {
        internal Product(ProductDefinition definition)
        {
            this.definition = definition;
            metadata = new ProductMetadata { localizedTitle = definition.id };
        }

        public ProductDefinition definition { get; }
        public ProductMetadata metadata { get; }
        /// <summary>
        /// Always true, even for an id no store knows. Unity reports false for products the store
        /// did not return.
        /// </summary>
        public bool availableToPurchase { get { return true; } }
        public string transactionID { get; internal set; }
        public string receipt { get; internal set; }
    }

    public class ProductCollection
    {
        internal ProductCollection(Product[] products) { all = products; }

        public Product[] all { get; }

        public Product WithID(string id) { return all.FirstOrDefault(p => p.definition.id == id); }
    }

    public class PurchaseEventArgs
    {
        internal PurchaseEventArgs(Product product) { purchasedProduct = product; }

        public Product purchasedProduct { get; }
    }

    /// <summary>A receipt as JSON: Payload holds a UnityChannelPurchaseReceipt as JSON.</summary>
    public class UnifiedReceipt
    {
        /// <summary>
        /// Only Payload is written; Unity's unified receipt also carries Store and TransactionID
        /// fields beside it.
        /// </summary>
        public string Payload;
    }

    public class UnityChannelPurchaseReceipt
    {
        public string json;
        public string signature;
    }

    public interface IExtensionProvider { }

    public interface IStoreController
    {
        ProductCollection products { get; }
        void InitiatePurchase(Product product);
        void ConfirmPendingPurchase(Product product);
    }

    public interface IStoreListener
    {
        void OnInitialized(IStoreController controller, IExtensionProvider extensions);
        void OnInitializeFailed(InitializationFailureReason error);
        PurchaseProcessingResult ProcessPurchase(PurchaseEventArgs e);
        void OnPurchaseFailed(Product i, PurchaseFailureReason p);
    }

    public static class UnityPurchasing
    {
        /// <summary>Answers the listener on a later frame: initialized with the builder's products, or failed when there are none.</summary>
        public static void Initialize(IStoreListener listener, ConfigurationBuilder builder)
        {
            var products = builder.m_products.Select(d => new Product(d)).ToArray();
            SdkCallbacks.Later(() =>
            {
                if (products.Length == 0)
                {
                    listener.OnInitializeFailed(InitializationFailureReason.NoProductsAvailable);
                    return;
                }
                Debug.Log("UnityIAP: initialized with " + string.Join(", ", products.Select(p => p.definition.ToString())));
                var controller = new StoreController(listener, products);
                listener.OnInitialized(controller, controller);
            });
        }
    }

    internal sealed class StoreController : IStoreController, IExtensionProvider
    {
        private readonly IStoreListener m_listener;
        private readonly HashSet<Product> m_pending = new HashSet<Product>();

        public StoreController(IStoreListener listener, Product[] products)
        {
            m_listener = listener;
            this.products = new ProductCollection(products);
        }

        public ProductCollection products { get; }

        /// <summary>Answers on a later frame. A purchase left pending (not confirmed) blocks buying the product again.</summary>
        public void InitiatePurchase(Product product)
        {
            SdkCallbacks.Later(() =>
            {
                if (m_pending.Contains(product))
                    m_listener.OnPurchaseFailed(product, PurchaseFailureReason.ExistingPurchasePending);
                else if (!FakeStore.paid)
                    m_listener.OnPurchaseFailed(product, FakeStore.declineReason);
                else
                {
                    product.transactionID = Guid.NewGuid().ToString("N");
                    var order = JsonSerializer.Serialize(new { orderId = product.transactionID, productId = product.definition.id, purchaseTime = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() });
                    // The signature is left empty, where a store-signed receipt carries the
                    // store's signature of the order.
                    var payload = JsonUtility.ToJson(new UnityChannelPurchaseReceipt { json = order, signature = string.Empty });
                    product.receipt = JsonUtility.ToJson(new UnifiedReceipt { Payload = payload });
                    if (m_listener.ProcessPurchase(new PurchaseEventArgs(product)) == PurchaseProcessingResult.Pending)
                        m_pending.Add(product);
                }
            });
        }

        public void ConfirmPendingPurchase(Product product)
        {
            if (product == null || !m_pending.Remove(product))
                Debug.LogError("UnityIAP: no pending purchase to confirm for " + (product == null ? "null" : product.definition.id));
            else
                Debug.Log("UnityIAP: purchase " + product.transactionID + " of " + product.definition.id + " completed");
        }
    }

    public class StoreID
    {
        public StoreID(string store, string id)
        {
            this.store = store;
            this.id = id;
        }

        public string store { get; }
        public string id { get; }
    }

    public class ProductCatalogItem
    {
        public string id { get; internal set; }
        public ProductType type { get; internal set; }
        public ICollection<StoreID> allStoreIDs { get; } = new List<StoreID>();
    }

    /// <summary>
    /// Resources/IAPProductCatalog.json under Application.dataPath:
    /// {"products": [{"id": "gems_10", "type": "Consumable", "storeIDs": [{"store": "XiaomiMiPay", "id": "com.example.gems10"}]}]}
    /// </summary>
    public class ProductCatalog
    {
        public ICollection<ProductCatalogItem> allProducts { get; } = new List<ProductCatalogItem>();

        public static ProductCatalog LoadDefaultCatalog()
        {
            var catalog = new ProductCatalog();
            var path = Path.Combine(Application.dataPath, "Resources", "IAPProductCatalog.json");
            if (!File.Exists(path)) return catalog;
            using (var doc = JsonDocument.Parse(File.ReadAllText(path)))
            {
                foreach (var p in doc.RootElement.GetProperty("products").EnumerateArray())
                {
                    var item = new ProductCatalogItem { id = p.GetProperty("id").GetString() };
                    if (p.TryGetProperty("type", out var type)) item.type = Enum.Parse<ProductType>(type.GetString(), true);
                    if (p.TryGetProperty("storeIDs", out var ids))
                        foreach (var s in ids.EnumerateArray()) item.allStoreIDs.Add(new StoreID(s.GetProperty("store").GetString(), s.GetProperty("id").GetString()));
                    catalog.allProducts.Add(item);
                }
            }
            return catalog;
        }
    }
}

namespace UnityEngine.Purchasing.Extension
{
    public interface IPurchasingModule { }
}

namespace UnityEngine.Purchasing.Security
{
    public class IAPSecurityException : Exception { }

    /// <summary>The tangles hold no key, so nothing validates.</summary>
    public class CrossPlatformValidator
    {
        public CrossPlatformValidator(byte[] googlePublicKey, byte[] appleRootCert, byte[] unityChannelPublicKey, string appBundleId) { }

        /// <summary>
        /// Always throws and returns nothing, whatever the receipt. Unity's Validate returns the
        /// receipts it checked and throws only for ones that fail.
        /// </summary>
        public void Validate(string unityIAPReceipt) { throw new IAPSecurityException(); }
    }

    public static class GooglePlayTangle
    {
        public static byte[] Data() { return new byte[0]; }
    }

    public static class AppleTangle
    {
        public static byte[] Data() { return new byte[0]; }
    }

    public static class UnityChannelTangle
    {
        public static byte[] Data() { return new byte[0]; }
    }
}
