/*
 * Checks a 36-character hexadecimal product key and unpacks five small numbers from it. decodeKey
 * turns the text into 18 bytes through decodeHex and takes the first two and last two bytes as a
 * checksum. It compares them with selected bytes of the SHA-1 hash of the 14 bytes in between,
 * then drops four filler bytes and reads the fields from the ten that remain. The ref arguments
 * are written only when the key passes.
 */
using System;
using System.Collections;
using System.Security.Cryptography;

namespace ProductDecoder
{
  public class Decoder
  {
    public static bool decodeKey(string key, ref int v, ref int f, ref int e, ref int machine_number, ref int affiliate_code)
    {
      // Any other length is rejected before parsing, so the pair loop below always stays within
      // bounds.
      if (key.Length != 36)
	{
	  return false;
	}

      byte[] hex_bytes = new byte[key.Length / 2];

      int i;
      for (i = 0; i < key.Length; i += 2)
	{
	  // The first character gives the high nibble and the second the low nibble, so "A5" becomes
	  // 0xA5.
	  hex_bytes[i / 2]  = (byte)(decodeHex(key[i]) << 4);
	  hex_bytes[i / 2] |= decodeHex(key[i + 1]);
	}


      ArrayList list = new ArrayList();
      list.AddRange((ICollection) hex_bytes);

      byte c1 = (byte)list[0];
      byte c2 = (byte)list[1];
      byte c3 = (byte)list[list.Count - 1];
      byte c4 = (byte)list[list.Count - 2];
      list.RemoveAt(0);
      list.RemoveAt(0);
      list.RemoveAt(list.Count - 1);
      list.RemoveAt(list.Count - 1);
      hex_bytes = (byte[]) list.ToArray(typeof(byte));

      SHA1 sha = new SHA1CryptoServiceProvider();
      byte[] cs = sha.ComputeHash(hex_bytes);

      // The first key byte must equal hash byte 1, the second hash byte 19, the last hash byte 3,
      // and the second-to-last hash byte 5.
      if (c1 != cs[1]
	  || c2 != cs[19]
	  || c4 != cs[5]
	  || c3 != cs[3])
	{
	  return false;
	}

      list = new ArrayList();
      list.AddRange((ICollection) hex_bytes);
      // Each removal shifts later bytes left, so these drop payload positions 2, 5, 8 and 11 and
      // leave ten bytes.
      list.RemoveAt(2);
      list.RemoveAt(4);
      list.RemoveAt(6);
      list.RemoveAt(8);
      hex_bytes = (byte[]) list.ToArray(typeof(byte));

      byte[] info_v = new byte[2];
      info_v[0] = hex_bytes[0];
      info_v[1] = hex_bytes[1];

      byte[] info_f = new byte[2];
      info_f[0] = hex_bytes[2];
      info_f[1] = hex_bytes[3];

      byte[] info_e = new byte[2];
      info_e[0] = hex_bytes[4];
      info_e[1] = hex_bytes[5];

      byte[] info_machine = new byte[2];
      info_machine[0] = hex_bytes[6];
      info_machine[1] = hex_bytes[7];

      byte[] info_affiliate = new byte[2];
      info_affiliate[0] = hex_bytes[8];
      info_affiliate[1] = hex_bytes[9];


      // Only the low four bits are kept, so each of these is 0 to 15.
      v = info_v[0] & 15;
      f = info_f[0] & 15;
      e = info_e[0] & 15;

      // The two bytes are read high byte first, so 0x01, 0x2C gives 300.
      machine_number = info_machine[0];
      machine_number = machine_number << 8;
      machine_number = machine_number + info_machine[1];


      affiliate_code = info_affiliate[0];
      affiliate_code = affiliate_code << 8;
      affiliate_code = affiliate_code + info_affiliate[1];


      return true;
    }

    private static byte decodeHex(char c)
    {
      switch (Char.ToUpper(c))
	{
	case '0': return 0x00;
	case '1': return 0x01;
	case '2': return 0x02;
	case '3': return 0x03;
	case '4': return 0x04;
	case '5': return 0x05;
	case '6': return 0x06;
	case '7': return 0x07;
	case '8': return 0x08;
	case '9': return 0x09;

	case 'A': return 0x0A;
	case 'B': return 0x0B;
	case 'C': return 0x0C;
	case 'D': return 0x0D;
	case 'E': return 0x0E;
	case 'F': return 0x0F;

	// Any non-hex character counts as zero instead of rejecting the key.
	default:  return 0x00;

	}
    }
  }
}
