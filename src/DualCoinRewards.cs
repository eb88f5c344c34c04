/*
 * Writes the gold and silver amounts into their labels; zero or negative amounts leave the
 * existing text unchanged.
 */
using UnityEngine;

public class DualCoinRewards : MonoBehaviour
{
	[SerializeField]
	private TurboLabel silverLabel;

	[SerializeField]
	private TurboLabel goldLabel;

	public void SetGoldAmount(int goldAmount)
	{
		if (goldAmount > 0)
		{
			goldLabel.text = goldAmount.ToString();
		}
	}

	public void SetSilverAmount(int silverAmount)
	{
		if (silverAmount > 0)
		{
			silverLabel.text = silverAmount.ToString();
		}
	}
}
