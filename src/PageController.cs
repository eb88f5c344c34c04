/*
 * Every frame, sends OnClick to the child named after Pagination.counter, with 0 mapping to "One"
 * up to 4 mapping to "Five"; other values do nothing.
 */
using UnityEngine;

public class PageController : MonoBehaviour
{	
	// Use this for initialization
	void Start ()
	{
	
	}
	
	// Update is called once per frame
	void Update ()
	{
		switch( Pagination.counter )
		{
			case 0:
				clickChild( "One" ); break;
			case 1:
				clickChild( "Two" ); break;
			case 2:
				clickChild( "Three" ); break;
			case 3:
				clickChild( "Four" ); break;
			case 4:
				clickChild( "Five" ); break;
			default:
				break;
		}
	}
	
	/// <summary>
	/// Every child with that exact name receives the message, not just the first one.
	/// </summary>
	void clickChild(string childName) 
	{
		for(int i=0; i < gameObject.transform.childCount; i++) {
			if(gameObject.transform.GetChild(i).name == childName)
			{
				gameObject.transform.GetChild(i).SendMessage("OnClick");
			}
		}
	}
}
