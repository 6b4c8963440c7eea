/*
 * Lists the LED chip types that a port's LedType can hold.
 */
namespace SeldaFen.Core.Models
{
    public enum LedTypes { L6803, L9813, L1903, L2811, L1914, L1918 }
}
