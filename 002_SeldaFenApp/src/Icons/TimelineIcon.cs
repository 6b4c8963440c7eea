namespace Icons;


internal enum CompatCode
{
    Zero,
    ZeroAlt,
    One,
    OneAlt,
    Two,
    TwoAlt,
    Three,
    ThreeAlt,
    Four
}
