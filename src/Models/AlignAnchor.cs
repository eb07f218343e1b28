/*
 * Three anchor choices with explicit values 0, 1 and 2.
 */
namespace PetDesktop.Models
{
    public enum AlignAnchor
    {
        BottomCenter = 0,
        BoundingBoxCenter = 1,
        Centroid = 2
    }
}
