/*
 * Two color sets. COLOR numbers each color in turn, while COLORHEX gives each color its own bit so
 * that several can be combined.
 */
using System;
using System.Drawing.Drawing2D;

namespace PriviTec.Models
{
    public enum COLOR {
        NONE = 0,
        BLACK,
        GRAY,
        WHITE,
        RED,
        ORANGE,
        YELLOW,
        GREEN,
        BLUE,
        PURPLE
    }
    /// <summary>
    /// For example, BLACK | RED is 0x09, and NONE (0) means no bit is set.
    /// </summary>
    [FlagsAttribute]
    public enum COLORHEX {
        NONE = 0,
        BLACK = 0x01,
        GRAY = 0x02,
        WHITE = 0x04,
        RED = 0x08,
        ORANGE = 0x10,
        YELLOW = 0x20,
        GREEN = 0x40,
        BLUE = 0x80,
        PURPLE= 0x100,
    }
}
