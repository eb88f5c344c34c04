using System;

using RSG;

using UnityEngine;


/// <summary>
/// Wrapper for a purchase receipt.
/// </summary>
public class PurchaseReceipt
{
    /// <summary>
    /// Android receipt package.
    /// </summary>
	public string unibillReceipt { get; private set; }

    /// <summary>
    /// Android receipt.
    /// </summary>
    public string googleReceipt { get; private set; }
    /// <summary>
    /// Android receipt signature.
    /// </summary>
    /// <value>The google signature.</value>
    public string googleSignature { get; private set; }
    /// <summary>
    /// iOS receipt.
    /// </summary>
	/// <value>Whether the iOS receipt is encoded with base64.</value>
	public bool isAppleBase64Encoded { get; private set; }

	public string transactionId { get; private set; }

	/// <summary>
	/// Sets only isAppleBase64Encoded, from whether the text contains a double quote.
	/// </summary>
	void ReadAppleReceipt(string unibillReceipt)
	{
		// if the receipt contains double quotes, then it's base64 encoded
		isAppleBase64Encoded = unibillReceipt.Contains("\"");
		
	}
	
	/// <summary>
	/// Expects a JSON object with string "json" and "signature" fields. A missing field or
	/// malformed JSON is logged and leaves both properties unchanged.
	/// </summary>
	void ReadGoogleReceipt(string unibillReceipt)
	{
		try
		{
			var dict = JSON.DeserializeString(unibillReceipt);
			var json = dict.GetRequiredValue<string>("json");
			var signature = dict.GetRequiredValue<string>("signature");
			
	        this.googleReceipt = json;
    		googleSignature = signature;
		}
		catch(Exception exc)
		{
			Debug.LogException(exc);
		}
	}
	
	void ReadAmazonReceipt(string unibillReceipt)
	{

	}
}
