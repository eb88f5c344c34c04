// Stand-in for Unity IAP receipt validation (UnityEngine.Purchasing.Security): plain replacement so the game's code runs; not Unity's code.
using System;

namespace UnityEngine.Purchasing.Security
{
    public class IAPSecurityException : Exception
    {
        public IAPSecurityException() { }
        public IAPSecurityException(string message) : base(message) { }
    }

    public class InvalidReceiptDataException : IAPSecurityException
    {
        public InvalidReceiptDataException() : base("The receipt data is not valid") { }
    }

    public interface IPurchaseReceipt
    {
        string transactionID { get; }
        string productID { get; }
        DateTime purchaseDate { get; }
    }

    public enum GooglePurchaseState { Purchased = 0, Cancelled = 1, Refunded = 2, Deferred = 4 }

    public class GooglePlayReceipt : IPurchaseReceipt
    {
        public GooglePlayReceipt(string productID, string orderID, string packageName, string purchaseToken, DateTime purchaseTime, GooglePurchaseState purchaseState)
        {
            this.productID = productID;
            this.orderID = orderID;
            this.packageName = packageName;
            this.purchaseToken = purchaseToken;
            this.purchaseDate = purchaseTime;
            this.purchaseState = purchaseState;
        }

        public string productID { get; private set; }
        public string orderID { get; private set; }
        public string transactionID { get { return orderID; } }
        public string packageName { get; private set; }
        public string purchaseToken { get; private set; }
        public DateTime purchaseDate { get; private set; }
        public GooglePurchaseState purchaseState { get; private set; }
    }

    public class AppleInAppPurchaseReceipt : IPurchaseReceipt
    {
        public string productID { get; set; }
        public string transactionID { get; set; }
        public DateTime purchaseDate { get; set; }
        public DateTime originalPurchaseDate { get; set; }
        public DateTime subscriptionExpirationDate { get; set; }
    }

    public class AppleReceipt
    {
        public AppleInAppPurchaseReceipt[] inAppPurchaseReceipts = new AppleInAppPurchaseReceipt[0];
    }

    // No receipt is ever valid here.
    public class AppleReceiptParser
    {
        public AppleReceipt Parse(byte[] receiptData)
        {
            // Unity's parser decodes a real receipt into an AppleReceipt with its in-app
            // purchases; this one throws InvalidReceiptDataException for any argument, null and
            // empty arrays included, so callers only ever reach their invalid-receipt path.
            throw new InvalidReceiptDataException();
        }
    }
}
