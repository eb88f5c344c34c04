// Stand-in for the Swrve SDK (global SwrveComponent, SwrveSDK, SwrveLog, IapRewards; namespaces SwrveUnity.Messaging, SwrveUnity.ResourceManager): events are recorded, resources are empty, no message is shown; not the library's code.
using System;
using System.Collections.Generic;
using SwrveUnity.Messaging;
using SwrveUnity.ResourceManager;
using UnityEngine;

public static class SwrveLog
{
    public enum LogLevel { Verbose, Info, Warning, Error, Disabled }

    public static LogLevel Level = LogLevel.Verbose;
}

public class IapRewards
{
    readonly Dictionary<string, long> currencies = new Dictionary<string, long>();

    public void AddCurrency(string name, long amount)
    {
        long have;
        currencies.TryGetValue(name, out have);
        currencies[name] = have + amount;
    }
}

// The SDK object: every call is recorded as an event in a queue that SendQueuedEvents empties
// (nothing is sent). Resources are empty, so every lookup answers its default.
public class SwrveSDK
{
    readonly List<string> queuedEvents = new List<string>();
    readonly Dictionary<string, string> userAttributes = new Dictionary<string, string>();

    public SwrveResourceManager ResourceManager = new SwrveResourceManager();
    public ISwrveMessageListener GlobalMessageListener;
    public ISwrveCustomButtonListener GlobalCustomButtonListener;

    internal int gameId;
    internal string apiKey;

    // No SIM or region is known, so the game finds no country here.
    public Dictionary<string, string> GetDeviceInfo() { return new Dictionary<string, string>(); }

    public void NamedEvent(string name, Dictionary<string, string> payload = null) { queuedEvents.Add("event:" + name); }

    public void UserUpdate(Dictionary<string, string> attributes)
    {
        foreach (var kv in attributes) userAttributes[kv.Key] = kv.Value;
        queuedEvents.Add("user_update");
    }

    public void UserUpdate(string name, DateTime date)
    {
        userAttributes[name] = date.ToString("o");
        queuedEvents.Add("user_update");
    }

    public void Purchase(string item, string currency, int cost, int quantity = 1) { queuedEvents.Add("purchase:" + item); }

    public void CurrencyGiven(string givenCurrency, double amount) { queuedEvents.Add("currency_given:" + givenCurrency); }

    public void Iap(int quantity, string productId, double productPrice, string currency, IapRewards rewards) { queuedEvents.Add("iap:" + productId); }

    public void SendQueuedEvents() { queuedEvents.Clear(); }
}

public class SwrveComponent : MonoBehaviour
{
    static SwrveComponent s_Instance;

    public SwrveSDK SDK = new SwrveSDK();

    // The component of the loaded Swrve prefab, or one made on first use.
    public static SwrveComponent Instance
    {
        get
        {
            if (s_Instance == null)
            {
                s_Instance = FindObjectOfType<SwrveComponent>();
                if (s_Instance == null)
                {
                    var go = new GameObject("SwrveComponent");
                    DontDestroyOnLoad(go);
                    s_Instance = go.AddComponent<SwrveComponent>();
                }
            }
            return s_Instance;
        }
    }

    public void Init(int gameId, string apiKey)
    {
        SDK.gameId = gameId;
        SDK.apiKey = apiKey;
    }
}

namespace SwrveUnity.Messaging
{
    public interface ISwrveMessageListener
    {
        void OnShow(SwrveMessageFormat format);
        void OnShowing(SwrveMessageFormat format);
        void OnDismiss(SwrveMessageFormat format);
    }

    public interface ISwrveCustomButtonListener
    {
        void OnAction(string customAction);
    }

    public class SwrveMessage
    {
        public float BackgroundAlpha = 1f;
    }

    public class SwrveMessageFormat
    {
        public SwrveMessage Message = new SwrveMessage();
    }
}

namespace SwrveUnity.ResourceManager
{
    public class SwrveResourceManager
    {
        public T GetResourceAttribute<T>(string resourceId, string attributeName, T defaultValue) { return defaultValue; }
    }
}
