/*
 * Stacks DynamicGridItem children along one axis, using each item's declared width or height plus
 * padding, and measures their total span. Reposition runs from Start only if it was not already
 * called.
 */
using UnityEngine;

public class DynamicGridItem : MonoBehaviour {
	public float width = 1;
	public float height = 1;
}

public class DynamicGrid : MonoBehaviour {
	public enum Type{Vertical, Horizontal}
	public Type type = Type.Vertical;
	public float padding;
	/// <summary>
	/// Reposition clears this, so Start skips the layout if it has already run.
	/// </summary>
	private bool needsReposition = true;

	void Start(){ 
		if(needsReposition){
			Reposition();
		} 
	}
	
	public DynamicGridItem[] children {
		get{
			return transform.GetComponentsInChildren<DynamicGridItem>() as DynamicGridItem[];
		}
	}
	
	public void Reposition(){
		DynamicGridItem[] children = transform.GetComponentsInChildren<DynamicGridItem>() as DynamicGridItem[];
		if(children.Length == 0){
			return;
		}
			
		// Vertical trace with heights 2 and 2 and padding 1: start is -1, the first item lands at
		// y -2 and the second at y -5. Horizontal trace with widths 2 and 2: the first item lands
		// at x 0 and the second at x 3.
		float step = (type == Type.Vertical? children[0].height : children[0].width);
		float start = -step * 0.5f;
		for(int i=0; i<children.Length; i++){
			DynamicGridItem child = children[i];
			
			if(type == Type.Vertical){
				start -= child.height * 0.5f;
				child.transform.localPosition = new Vector3(child.transform.localPosition.x, start);
				start -= (child.height * 0.5f + padding);
			}else if(type == Type.Horizontal){
				start += child.width * 0.5f;
				child.transform.localPosition = new Vector3(start, child.transform.localPosition.y);
				start += (child.width * 0.5f + padding);
			}
		}
		needsReposition = false;
	}
	
	public float CalcWidth(){
		DynamicGridItem[] children = transform.GetComponentsInChildren<DynamicGridItem>() as DynamicGridItem[];
		// With no items this returns -padding.
		float w = (children.Length-1) * padding;
		for(int i=0; i<children.Length; i++){
			w += children[i].width;
		}
		return w;
	}

	public float CalcHeight(){
		DynamicGridItem[] children = transform.GetComponentsInChildren<DynamicGridItem>() as DynamicGridItem[];
		float h = (children.Length-1) * padding;
		for(int i=0; i<children.Length; i++){
			h += children[i].height;
		}
		return h;
	}

	public void DestroyChildren()
	{
		int children = this.children.Length;
		// The item array is fetched again on each pass. Counting down keeps i inside an array that
		// loses one entry per DestroyImmediate.
		for(int i = children - 1; i >= 0; --i)
		{
			DestroyImmediate(this.children[i].gameObject);
		}
	}
}
