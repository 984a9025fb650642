/*
 * Enumerations shared by the controller and model classes. The pixel and serial INVALID values are
 * what model parsing returns for protocol strings it does not recognise.
 */
namespace FalconMgr;
public enum InputProtocol: int
{
    E131 = 0,
    ARTNET,
    DDP,
    ZCPP,
    INVALID
}

public enum ColourOrder
{
    RGB = 0,
    RBG,
    GRB,
    GBR,
    BRG,
    BGR
}

public enum SerialProtocol
{
    DMX = 0,
    RENARD,
    PIXELNET,
    INVALID
}

public enum PixelProtocol
{
    WS2811 = 0,
    TM18XX,
    LX1203,
    WS2801,
    TLS3001,
    LPD6803,
    GECE,
    LPD8806,
    APA102,
    _1903,
    DM412,
    _9813,
    UCS2903,
    TM1814A,
    INVALID
}
public enum AddressingMode
{
    UNISC = 0,
    ABSOLUTE
}
