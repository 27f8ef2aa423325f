/*
 * Builds a random password from the chosen character sets with the cryptographic random generator.
 * One character from each chosen set is placed first, the remaining positions are filled from all
 * chosen sets combined, and the array is then shuffled so the guaranteed characters do not stay at
 * fixed positions. With default arguments the result is ten digits.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;

namespace GalneRa.Tools
{
    public class SimplePasswordGenerator
    {
        private const string Lowercase = "abcdefghijklmnopqrstuvwxyz";
        private const string Uppercase = "ABCDEFGHIJKLMNOPQRSTUVWXYZ";
        private const string Digits = "0123456789";
        private const string SpecialChars = "vwxyz6789STUV";

        public static string GeneratePassword(
            int length = 10,
            bool includeLowercase = false,
            bool includeUppercase = false,
            bool includeDigits = true,
            bool includeSpecial = false)
        {
            // Four is the number of sets, so one guaranteed character from every chosen set always
            // fits.
            if (length < 4)
                throw new ArgumentException("密码长度至少为4位");

            var charSets = new List<string>();

            if (includeLowercase) charSets.Add(Lowercase);
            if (includeUppercase) charSets.Add(Uppercase);
            if (includeDigits) charSets.Add(Digits);
            if (includeSpecial) charSets.Add(SpecialChars);

            if (charSets.Count == 0)
                throw new ArgumentException("至少选择一种字符类型");

            char[] password = new char[length];
            string allChars = string.Join("", charSets);

            // 确保每种选中的字符类型至少出现一次
            int currentIndex = 0;
            if (includeLowercase) password[currentIndex++] = GetRandomChar(Lowercase);
            if (includeUppercase) password[currentIndex++] = GetRandomChar(Uppercase);
            if (includeDigits) password[currentIndex++] = GetRandomChar(Digits);
            if (includeSpecial) password[currentIndex++] = GetRandomChar(SpecialChars);

            // For length 10 with two chosen sets, positions 0 and 1 hold the guaranteed characters
            // and positions 2 to 9 come from the combined pool.
            for (int i = currentIndex; i < length; i++)
            {
                password[i] = GetRandomChar(allChars);
            }

            // Sorting by a fresh random key per character shuffles the array, moving the
            // guaranteed characters away from the front.
            return new string(password.OrderBy(x => RandomNumberGenerator.GetInt32(int.MaxValue)).ToArray());
        }

        private static char GetRandomChar(string charSet)
        {
            // GetInt32(n) returns a value from 0 to n - 1, so every index of the set can be
            // chosen.
            return charSet[RandomNumberGenerator.GetInt32(charSet.Length)];
        }
    }
}
