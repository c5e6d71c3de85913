/// <summary>
/// Byte-sized region codes numbered 0 to 11 in declaration order, with none fixed at 255.
/// </summary>
public enum CloudRegionCode : byte {
    eu,
    us,
    asia,
    jp,
    au,
    usw,
    sa,
    cae,
    kr,
    in_,
    ru,
    rue,
    none = 255
}
