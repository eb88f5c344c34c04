using UnityEngine;

/// <summary>
/// Shows one currency amount with the gold or the silver (cash) coin; zero or negative amounts
/// leave the badge as it was.
/// </summary>
public class SingleCoinReward : MonoBehaviour
{
	[SerializeField]
	private TurboLabel amountLabel;

	[SerializeField]
	private GameObject goldIcon;

	[SerializeField]
	private GameObject silverIcon;

	public void SetGoldAmount(int goldAmount)
	{
		if (goldAmount > 0)
		{
			amountLabel.text = goldAmount.ToString();
			goldIcon.SetActive(true);
			silverIcon.SetActive(false);
		}
	}

	public void SetSilverAmount(int silverAmount)
	{
		if (silverAmount > 0)
		{
			amountLabel.text = silverAmount.ToString();
			goldIcon.SetActive(false);
			silverIcon.SetActive(true);
		}
	}
}
