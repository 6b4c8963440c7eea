namespace SeldaFen.Core.Models
{
    public enum ColorOrder { Rgb, Rbg, Grb, Gbr, Brg, Bgr }
}
