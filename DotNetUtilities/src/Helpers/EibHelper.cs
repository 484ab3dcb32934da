using System;
using System.Collections.Generic;

namespace DotNetUtilities.Helpers
{
  public static class EibHelper
  {
    /// <summary>
    /// PhysAdr to String
    /// </summary>
    /// <param name="adr">ushort PhysAdr</param>
    /// <returns>formatted adress in PhysAdr notation [e.g. "1.8.9"]</returns>
    public static string UShortToAdressString(ushort adr)
    {
      // Physical address layout: 4 bits area, 4 bits line, 8 bits device; 0x1809 gives "1.8.9".
      int g = adr >> 12;
      int l = (adr & 0x0f00) >> 8;
      int a = adr & 0xff;
      return g.ToString() + "." + l.ToString() + "." + a.ToString();
    }

    /// <summary>
    /// String to PhysAdr
    /// </summary>
    /// <param name="adr">adress to transform</param>
    /// <returns>ushort PhysAdr</returns>
    public static ushort AdressStringToUShort(string adr)
    {
      char[] delimiterChars = { '.' };

      string[] strArr = adr.Split(delimiterChars);
      // Any malformed text returns 0, which is also the valid address "0.0.0", so callers cannot
      // tell the two apart.
      if(strArr.Length != 3)
        return 0;
      int g = 0,l = 0,a = 0;
      try
      {
        g = Convert.ToInt32(strArr[0]);
        l = Convert.ToInt32(strArr[1]);
        a = Convert.ToInt32(strArr[2]);
      }
      catch(Exception)
      {
        return 0;
      }
      if(g < 0 || g > 15 || l < 0 || l > 15 || a < 0 || a > 255)
        return 0;

      ushort ret = (ushort)(g << 12);
      ret |= (ushort)(l << 8);
      ret |= (ushort)a;
      return ret;
    }


    /// <summary>
    /// GrpAdr to String
    /// </summary>
    /// <param name="adr">ushort GrpAdr</param>
    /// <param name="level3">if true, treat adress as level3, false: level2</param>
    /// <returns>formatted adress in GrpAdr notation [e.g. "1/8/9" or "2/2047"]</returns>
    public static string UShortToGrpAdressString(ushort adr,bool level3)
    {
      if(!level3)
      {
        // Two-level group address: 5 bits main group, 11 bits sub group; 0x1000 gives "2/0".
        int h = adr >> 11;
        int l = adr & 0x7ff;
        return h.ToString() + "/" + l.ToString();
      }
      // Three-level: 5 bits main, 3 bits middle, 8 bits sub; 0x0A09 gives "1/2/9".
      int H = adr >> 11;
      int m = (adr & 0x0700) >> 8;
      int L = adr & 0xff;
      return H.ToString() + "/" + m.ToString() + "/" + L.ToString();
    }

    /// <summary>
    /// String to GrpAdr
    /// </summary>
    /// <param name="adr">adress to transform</param>
    /// <returns>ushort GrpAdr</returns>
    public static ushort GrpAdressStringToUShort(string adr)
    {
      char[] delimiterChars = { '/' };

      string[] strArr = adr.Split(delimiterChars);
      if(strArr.Length != 3 && strArr.Length != 2)
        return 0;
      int H = 0,M = 0,L = 0;
      if(strArr.Length == 2)
      {
        try
        {
          H = Convert.ToInt32(strArr[0]);
          M = Convert.ToInt32(strArr[1]);
        }
        catch(Exception)
        {
          return 0;
        }
        // Main group is limited to 0..15 here although the shift leaves room for 5 bits.
        if(H < 0 || H > 15 || M < 0 || M > 2047)
          return 0;

        ushort ret = (ushort)(H << 11);
        ret |= (ushort)M;
        return ret;
      }
      else
      {
        try
        {
          H = Convert.ToInt32(strArr[0]);
          M = Convert.ToInt32(strArr[1]);
          L = Convert.ToInt32(strArr[2]);
        }
        catch(Exception)
        {
          return 0;
        }
        if(H < 0 || H > 15 || M < 0 || M > 7 || L < 0 || L > 255)
          return 0;

        ushort ret = (ushort)(H << 11);
        ret |= (ushort)(M << 8);
        ret |= (ushort)L;
        return ret;
      }
    }

    /// <summary>
    /// transforms ushort PhysAdr to ushort array [3] {g, l, a}
    /// </summary>
    public static ushort[] UshortToPhysAdrArray(ushort adr)
    {
      ushort[] ret = new ushort[3];
      ret[0] = (ushort)(adr >> 12);
      ret[1] = (ushort)((adr >> 8) & 0x000f);
      ret[2] = (ushort)((adr & 0x00ff));

      return ret;
    }


    /// <summary>
    /// transforms byte array [3] {g, l, a} to ushort PhysAdr
    /// </summary>
    public static ushort PhysAdrByteArrayToUshort(IList<byte> AdressByteArray)
    {
      if(AdressByteArray == null || AdressByteArray.Count != 3)
        return 0;

      return PhysAdrByteArrayToUshort(AdressByteArray[0],
                                      AdressByteArray[1],
                                      AdressByteArray[2]
                                      );
    }

    /// <summary>
    /// transforms 3 byte array to ushort PhysAdr
    /// </summary>
    public static ushort PhysAdrByteArrayToUshort(byte Byte1, byte Byte2, byte Byte3)
    {
      // No range checks: Byte2 above 15 overlaps the area bits and Byte1 bits above the low 4 are
      // lost in the cast.
      ushort ret = (ushort)(Byte1 << 12);
      ret |= (ushort)(Byte2 << 8);
      ret |= Byte3;
      return ret;
    }

    public static ushort[] UshortToGrpAdrArray(ushort adr, bool level3)
    {
      if(!level3)
      {
        ushort[] ret = new ushort[2];
        ret[0] = (ushort)(adr >> 11);
        ret[1] = (ushort)(adr & 0x7ff);
        return ret;
      }
      else
      {
        ushort[] ret = new ushort[3];
        ret[0] = (ushort)(adr >> 11);
        ret[1] = (ushort)((adr >> 8) & 0x0007);
        ret[2] = (ushort)((adr & 0x00ff));
        return ret;
      }

    }

    /// <summary>
    /// calculates float value from 2byte KNX value (5bit exponent, 11bit mantisse)
    /// </summary>
    public static float Eis5ToFloat(byte hi, byte lo)
    {
      // Layout: bit 15 sign, bits 14..11 exponent, bits 10..0 mantissa in two's complement; value
      // = 0.01 * mantissa * 2^exponent.
      float ex = (float)((hi & 0x78) >> 3);

      ushort man = (ushort)((ushort)((hi & 0x07) * 256) | lo);

      bool dim = ((hi & 0x80) != 0);
      if(dim)
      {
        // Turns the negative two's-complement mantissa into its magnitude; the sign is reapplied
        // after scaling.
        man = (ushort)(~man);
        man &= 0x7ff;
        man++;
      }
      float val = (float)man;
      val *= 0.01f;

      float ret = val * (float)Math.Pow(2.0f,ex);
      if(dim)
        ret *= -1.0f;

      return ret;
    }

    /// <summary>
    /// transforms a float to divided eis5 bytes
    /// </summary>
    public static void FloatToEis5(float val, out byte High, out byte Low)
    {
      int ex = 0;
      int help = 0;
      bool neg = false;
      ushort man = 0;

      //min: -671.088.64
      //max: 670.760.94
      if(val > 670760.94f)
        val = 670760.94f;
      else if(val < -671088.64f)
        val = -671088.64f;

      val *= 100.0f;
      if(val < 0)
      {
        neg = true;
        val = Math.Abs(val);
      }
      // Halve until the mantissa fits 11 bits; e.g. 21.5 becomes 2150, then 1075 with exponent 1.
      for(ex = 0;ex < 15;ex++)
      {
        if(val <= 2047.0f)
          break;
        val /= 2.0f;
      }
      help = ex << 11;

      // The cast truncates toward zero, so precision below one mantissa step is dropped, not
      // rounded.
      man = (ushort)(val);
      // A magnitude that truncates to 0 is sent as 0, without the sign bit.
      if(neg && man != 0)
      {
        // Two's complement of the magnitude; masking to 11 bits below keeps only the mantissa
        // field.
        man = (ushort)(-man);
        help |= 0x8000;
      }
      help += man & 0x7ff;
      High = (byte)((help & 0xff00) >> 8);
      Low = (byte)(help & 0xff);
    }


    /// <summary>
    /// transforms a decimal to divided eis5 bytes
    /// </summary>
    public static void DecimalToEis5(Decimal val, out byte High, out byte Low)
    {
      int ex = 0;
      int help = 0;
      bool neg = false;
      ushort man = 0;

      //min: -671.088.64
      //max: 670.760.96
      if(val > 670760.96M)
        val = 670760.96M;
      else if(val < -671088.64M)
        val = -671088.64M;

      val *= 100M;
      if(val < 0)
      {
        neg = true;
        val = (Decimal)System.Math.Abs((double)val);
      }
      for(ex = 0;ex < 15;ex++)
      {
        if(val <= 2047)
          break;
        val /= 2;
      }
      help = ex << 11;

      man = (ushort)(val);
      if(neg && man != 0)
      {
        man = (ushort)(-man);
        help |= 0x8000;
      }
      help += man & 0x7ff;
      High = (byte)((help & 0xff00) >> 8);
      Low = (byte)(help & 0xff);
    }


  }
}
