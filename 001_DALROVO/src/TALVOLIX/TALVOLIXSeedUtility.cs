/*
 * Converts a 32-bit seed into a short player code and back again. Encode writes the seed in base
 * 32 with Alphabet, left-pads it to six digits and puts the version prefix in front. TryDecode
 * removes that prefix, drops separators and whitespace, checks the length and rebuilds the value
 * one digit at a time, rejecting any value too large for a uint.
 */
using System;
using System.Linq;
using System.Security.Cryptography;

namespace TALVOLIX
{
    /// <summary>
    /// 把 32-bit uint 种子编码为可分享的玩家码，并能解码回来。
    /// </summary>
    public static class TALVOLIXSeedUtility
    {
        // Crockford Base32:32 字符,自动避开 I/L/O/U
        const string Alphabet = "0123456789ABCDEFGHJKMNPQRSTVWXYZ";
        const char Separator = '-';

        // 版本前缀,用于未来协议升级兼容
        const string VersionPrefix = "V1";
        // uint32 最多 7 个 Base32 字符;核心码长度为 6-7 字符(不含版本前缀)
        const int MinCoreLen = 6;
        const int MaxCoreLen = 7;

        /// <summary>用密码学 RNG 生成一个随机种子(种子生成服务请用此方法)</summary>
        public static uint NewRandomSeed()
        {
            Span<byte> buf = stackalloc byte[4];
            RandomNumberGenerator.Fill(buf);
            // Any four random bytes map to a valid seed, zero included.
            return BitConverter.ToUInt32(buf);
        }

        /// <summary>
        /// 编码 32-bit 种子(默认带版本前缀)。格式为:版本前缀 + 6-7 位 Base32 核心码
        ///   withVersion = false:仅返回 6-7 位 Base32 核心码(用于需要与版本前缀分离的场景)
        /// </summary>
        public static string Encode(uint seed, bool withVersion = true)
        {
            string raw = EncodeBase32(seed);
            if (raw.Length < MinCoreLen)
            {
                // Example: seed 37 encodes as "15", is padded to "000015" and becomes "V1000015".
                raw = raw.PadLeft(MinCoreLen, Alphabet[0]); // 前导 Alphabet[0]== '0'
            }

            if (!withVersion) return raw;
            return VersionPrefix + raw;
        }

        /// <summary>
        /// 把玩家码解码回 32-bit 种子。支持含/不含连字符输入。
        /// </summary>
        public static bool TryDecode(string input, out uint seed)
        {
            seed = 0;
            if (string.IsNullOrWhiteSpace(input)) return false;

            // 去掉首尾空白
            input = input.Trim();

            // 必须带指定版本前缀
            if (!input.StartsWith(VersionPrefix, StringComparison.OrdinalIgnoreCase))
                return false;

            string core = input[VersionPrefix.Length..].ToUpperInvariant();
            core = new string(core.Where(c => !char.IsWhiteSpace(c) && c != Separator).ToArray());
            int len = core.Length;
            // Example: "v1 0000-15" passes the prefix check, strips down to "000015", has length 6
            // and decodes to 37.
            if (len < MinCoreLen || len > MaxCoreLen) return false;

            return TryDecodeBase32(core, out seed);
        }

        // ----------------- 内部实现 -----------------

        static string EncodeBase32(uint value)
        {
            // uint32 最多 7 位 Base32 字符
            Span<char> buf = stackalloc char[8];
            int i = buf.Length;
            do
            {
                // Takes the low 5 bits as the next digit from the right: 37 gives '5', then 37 >>
                // 5 = 1 gives '1'.
                buf[--i] = Alphabet[(int)(value & 0x1F)];
                value >>= 5;
            } while (value != 0);
            return new string(buf[i..]);
        }

        static int CharToValue(char c)
        {
            // 归一化,例如 "vw" 与 "VW" 都视作同一个值
            c = char.ToUpperInvariant(c);
            return c switch
            {
                'I' or 'L' => 1, // 易混 → 按最易读的 '1' 解码
                'O' => 0,        // 易混 → 按最易读的 '0' 解码
                _ => Alphabet.IndexOf(c),
            };
        }

        static bool TryDecodeBase32(ReadOnlySpan<char> s, out uint value)
        {
            value = 0;
            if (s.Length == 0 || s.Length > 8) return false;

            foreach (var ch in s)
            {
                int v = CharToValue(ch);
                // Characters outside the alphabet and its listed look-alikes, such as 'U', get -1
                // and make the whole code invalid.
                if (v < 0) return false;
                uint u = (uint)v;
                // Rejects the code before value * 32 + u would exceed uint.MaxValue. In a
                // seven-digit code the first digit carries a weight of 2^30, so any first digit
                // above 3 fails here.
                if (value > (uint.MaxValue - u) / 32)
                {
                    value = 0;
                    return false; // 溢出,该前缀不是有效的 32-bit 种子
                }
                value = (value * 32) + u;
            }
            return true;
        }
    }
}
