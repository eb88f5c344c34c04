/*
 * Randomly trims a background house's optional door and facade props, then later toggles the
 * survivors against a ground height and tests horizontal overlap with a stair piece. Init must run
 * first, because it sets the kept door and the list of kept props that DisableUndergroundProps
 * works on.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public class BackgroundHousePiece : MonoBehaviour
{
    [Serializable]
    public struct FacadeGroup
    {
        public GameObject[] overlappingItems;
    }

    public MeshFilter meshFilter;
    public float maxYOffsetFromCursor;
    public float minYOffsetFromCursor;
    public bool mustEndWithNewHouse;

    public bool allowDoors;
    public GameObject[] doors;
    private GameObject doorRoot;

    public FacadeGroup[] facadeGroups;
    private List<MeshFilter> enabledProps = new List<MeshFilter>();

    /// <summary>
    /// The same seeded Random gives the same door and prop choices, since the draws happen in a
    /// fixed order.
    /// </summary>
    public void Init(System.Random random)
    {
        int id = -1;

        if (allowDoors && doors != null && doors.Length > 0)
        {
            id = random.Next(doors.Length);
            doorRoot = doors[id];
        }

        // With id -1, which happens when doors are not allowed, every door object is destroyed.
        DestroyAllExceptId(doors, id);
        doors = null;

        foreach (FacadeGroup facadeGroup in facadeGroups)
        {
            if (facadeGroup.overlappingItems != null && facadeGroup.overlappingItems.Length > 0)
            {
                id = -1;
                // Each group independently keeps one random item half the time, and otherwise
                // loses all of its items.
                if (random.NextDouble() < 0.5)
                {
                    id = random.Next(facadeGroup.overlappingItems.Length);
                    enabledProps.Add(facadeGroup.overlappingItems[id].GetComponent<MeshFilter>());
                }

                DestroyAllExceptId(facadeGroup.overlappingItems, id);
            }
        }
        facadeGroups = null;
    }

    public void DisableUndergroundProps(bool showDoor, float groundY)
    {
        if (doorRoot != null)
            doorRoot.SetActive(showDoor);

        foreach (MeshFilter meshFilter in enabledProps)
        {
            // Treats the transform position as the vertical centre. For example, y 2, extents.y 1
            // and scale 1.5 give a bottom of 0.5, so the prop stays visible only when groundY is
            // below 0.5.
            float objectBottomY = meshFilter.transform.position.y - meshFilter.mesh.bounds.extents.y * meshFilter.transform.lossyScale.y;
            meshFilter.gameObject.SetActive(objectBottomY > groundY);
        }
    }

    public bool OverlapsStairPiece(BackgroundStairPiece piece)
    {
        Bounds ownMeshBounds = meshFilter.mesh.bounds;
        float ownLeft = transform.position.x - ownMeshBounds.extents.x * transform.lossyScale.x;
        float ownRight = transform.position.x + ownMeshBounds.extents.x * transform.lossyScale.x;

        Bounds otherMeshBounds = piece.meshFilter.mesh.bounds;
        float otherLeft = piece.transform.position.x - otherMeshBounds.extents.x * piece.transform.lossyScale.x;
        float otherRight = piece.transform.position.x + otherMeshBounds.extents.x * piece.transform.lossyScale.x;

        // The comparisons are inclusive, so edges that only touch count as overlapping: a span of
        // 0..4 against 4..6 returns true.
        return ownRight >= otherLeft && ownLeft <= otherRight;
    }

    private void DestroyAllExceptId(GameObject[] items, int id)
    {
        for (int i = 0; i < items.Length; i++)
        {
            if (i != id)
            {
                Destroy(items[i]);
            }
        }
    }
}
