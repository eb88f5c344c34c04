/*
 * Gives an amount of a virtual item through the wallet. The reward can be built from the item
 * itself or from its id.
 */
using VirtualItems;

namespace Rewards
{
	public class VirtualItemReward : Reward
	{
		private VirtualItem m_item;
		/// <summary>
		/// For a reward built from an id, this looks the item up in VirtualItemList on first read
		/// and caches it for later reads.
		/// </summary>
		public	VirtualItem item				{ get { if (m_item == null && !itemId.IsNullOrEmpty()) m_item = MonoSingleton<VirtualItemList>.instance.GetItem(itemId); return m_item; }	
																		private set { m_item = value; } }
		public	int amount						{ get; private set; }

		private string itemId;

		public VirtualItemReward(VirtualItem item, int amount = 1)
		{
			this.item = item;
			this.amount = amount;
		}

		public VirtualItemReward(string virtualItemId, int quantity = 1)
		{
			this.itemId = virtualItemId;
			this.amount = quantity;
		}

		public void OnReward(string logText = "", bool saveNow = true)
		{
			Wallet wallet = MonoSingleton<Wallet>.instance;
			wallet.GiveItem(logText, item.id, amount, saveNow);
		}
	}
}
