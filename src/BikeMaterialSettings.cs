/*
 * Holds per-bike lists of gameplay and shop/UI base materials.
 */
using System.Collections.Generic;
using UnityEngine;

public class BikeMaterialSettings : MonoBehaviour
{
    public List<Material> bikeMaterials;
    public List<Material> bikeUIMaterials;
}
