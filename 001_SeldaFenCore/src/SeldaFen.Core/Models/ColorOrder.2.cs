namespace SeldaFen.Core.Models
{
    public enum ColorOrder { Rgb, Rbg, Grb, Gbr, Brg, Bgr,
        RGB = Rgb, RBG = Rbg, GRB = Grb, GBR = Gbr, BRG = Brg, BGR = Bgr }
}
