// Stand-in for the product's crypto library wrapper (WCL.WclSuper2Wrapper): the check character
// of the challenge/response recovery banks, Luhn mod 32 over the base-32 alphabet A-Z2-7.
using System;

namespace WCL
{
    public static class WclSuper2Wrapper
    {
        const string Alphabet = "ABCDEFGHIJKLMNOPQRSTUVWXYZ234567";

        public static char Base32Luhn(string input)
        {
            int factor = 2, sum = 0;
            for (int i = input.Length - 1; i >= 0; i--)
            {
                int code = Alphabet.IndexOf(char.ToUpperInvariant(input[i]));
                if (code < 0) throw new ArgumentException("not a base-32 character: " + input[i]);
                int addend = factor * code;
                factor = factor == 2 ? 1 : 2;
                sum += addend / 32 + addend % 32;
            }
            return Alphabet[(32 - sum % 32) % 32];
        }
    }
}
