/*
 * Holds seventeen shared System.Random streams, one per gameplay consumer, and reseeds all of them
 * for each room from a run seed, the run's room count and the room's name or id. Each stream's
 * seed comes from a SHA-256 hash of those inputs plus a consumer tag. A stream's output therefore
 * depends only on those inputs, not on how many values other streams have drawn. Seeds that decode
 * as a raw TALVOLIX seed take the binary path through CreateLegacyConsumerRng; other strings are
 * hashed as text through GetDeterministicRng. The fields start null, so InitScopedRng must run
 * before any stream is used.
 */
using DALROVO.Utilities.BlueprintV2;
using System;
using System.Security.Cryptography;
using System.Text;
using TALVOLIX;

namespace DALROVO
{
    public static class RngUtility
    {
        public static Random AffixRng;          // 옵션 생성
        public static Random WeaponRng;         // 무기 생성
        public static Random EnhancementRng;    // 강화 생성
        public static Random RefreshRng;        // 리프레시
        public static Random NpcRng;            // NPC 요소
        public static Random NegativeRng;       // 부정적 요소
        public static Random CardRng;           // 카드 요소
        public static Random StatsRng;          // 스탯 요소
        public static Random FoodRng;           // 음식 요소
        public static Random GachaRng;
        public static Random EntityRng;
        public static Random ExtraRewardRng;
        public static Random EndlessRng;
        public static Random ResourceRng;
        public static Random BlockRandomRng;
        public static Random TransitionRoomSpecialRng;
        public static Random ClassGrowthRng;
        
        /// <summary>
        /// Seeds that decode as a raw TALVOLIX seed go through the binary derivation. Any other string
        /// is hashed as text, so the two paths give different streams for what looks like the same
        /// seed.
        /// </summary>
        public static void InitScopedRng(string baseSeed, int totalRoomCount, string currentRoomName)
        {
            // TryDecode picks the path, and the room name is passed on as the id for the binary
            // derivation.
            if (TALVOLIXSeedUtility.TryDecode(baseSeed, out uint rawSeed))
            {
                InitScopedRng(rawSeed, totalRoomCount, currentRoomName);
                return;
            }

            // Example: with 12 rooms in a room named "Forest_A", the weapon stream hashes
            // "<seed>-12-Forest_A-WeaponPick". Changing any tag text changes that stream's whole
            // sequence for existing seeds.
            string runSeedKey = $"{totalRoomCount}-{currentRoomName}";
            EnhancementRng = GetDeterministicRng(baseSeed, $"{runSeedKey}-Enhancement");
            WeaponRng = GetDeterministicRng(baseSeed, $"{runSeedKey}-WeaponPick");
            RefreshRng = GetDeterministicRng(baseSeed, $"{runSeedKey}-RefreshPickup");
            NpcRng = GetDeterministicRng(baseSeed, $"{runSeedKey}-NpcBehavior");
            AffixRng = GetDeterministicRng(baseSeed, $"{runSeedKey}-Affix");
            CardRng = GetDeterministicRng(baseSeed, $"{runSeedKey}-Card");
            NegativeRng = GetDeterministicRng(baseSeed, $"{runSeedKey}-Negative");
            StatsRng = GetDeterministicRng(baseSeed, $"{runSeedKey}-Stats");
            FoodRng = GetDeterministicRng(baseSeed, $"{runSeedKey}-Food");
            GachaRng = GetDeterministicRng(baseSeed, $"{runSeedKey}-Gacha");
            EntityRng = GetDeterministicRng(baseSeed, $"{runSeedKey}-Entity");
            ExtraRewardRng = GetDeterministicRng(baseSeed, $"{runSeedKey}-ExtraReward");
            EndlessRng = GetDeterministicRng(baseSeed, $"{runSeedKey}-Endless");
            ResourceRng = GetDeterministicRng(baseSeed, $"{runSeedKey}-Resource");
            BlockRandomRng = GetDeterministicRng(baseSeed, $"{runSeedKey}-RandomItemBlock");
            TransitionRoomSpecialRng = GetDeterministicRng(baseSeed, $"{runSeedKey}-TransitionRoomSpecial");
            ClassGrowthRng = GetDeterministicRng(baseSeed, $"{runSeedKey}-ClassGrowth");
        }

        /// <summary>
        /// The tags match the text path's suffixes, so each field gets the same consumer name on
        /// both paths even though the derived seeds differ.
        /// </summary>
        public static void InitScopedRng(uint rawSeed, int totalRoomCount, string currentRoomId)
        {
            // Gameplay branch: TALVOLIX raw seed is consumed as an uint, while V2
            // version/compatibility identity stays in the blueprint channel.
            // Keep POBBlueprint data untouched by deriving legacy RNG lanes here.
            EnhancementRng = CreateLegacyConsumerRng(rawSeed, totalRoomCount, currentRoomId, "Enhancement");
            WeaponRng = CreateLegacyConsumerRng(rawSeed, totalRoomCount, currentRoomId, "WeaponPick");
            RefreshRng = CreateLegacyConsumerRng(rawSeed, totalRoomCount, currentRoomId, "RefreshPickup");
            NpcRng = CreateLegacyConsumerRng(rawSeed, totalRoomCount, currentRoomId, "NpcBehavior");
            AffixRng = CreateLegacyConsumerRng(rawSeed, totalRoomCount, currentRoomId, "Affix");
            CardRng = CreateLegacyConsumerRng(rawSeed, totalRoomCount, currentRoomId, "Card");
            NegativeRng = CreateLegacyConsumerRng(rawSeed, totalRoomCount, currentRoomId, "Negative");
            StatsRng = CreateLegacyConsumerRng(rawSeed, totalRoomCount, currentRoomId, "Stats");
            FoodRng = CreateLegacyConsumerRng(rawSeed, totalRoomCount, currentRoomId, "Food");
            GachaRng = CreateLegacyConsumerRng(rawSeed, totalRoomCount, currentRoomId, "Gacha");
            EntityRng = CreateLegacyConsumerRng(rawSeed, totalRoomCount, currentRoomId, "Entity");
            ExtraRewardRng = CreateLegacyConsumerRng(rawSeed, totalRoomCount, currentRoomId, "ExtraReward");
            EndlessRng = CreateLegacyConsumerRng(rawSeed, totalRoomCount, currentRoomId, "Endless");
            ResourceRng = CreateLegacyConsumerRng(rawSeed, totalRoomCount, currentRoomId, "Resource");
            BlockRandomRng = CreateLegacyConsumerRng(rawSeed, totalRoomCount, currentRoomId, "RandomItemBlock");
            TransitionRoomSpecialRng = CreateLegacyConsumerRng(rawSeed, totalRoomCount, currentRoomId, "TransitionRoomSpecial");
            ClassGrowthRng = CreateLegacyConsumerRng(rawSeed, totalRoomCount, currentRoomId, "ClassGrowth");
        }

        public static Random GetDeterministicRng(string seedString, string key)
        {
            string combined = seedString + "-" + key;
            byte[] hash = ComputeSHA256(combined);
            // BitConverter reads the first four hash bytes in machine byte order, so on
            // little-endian platforms this matches the byte assembly in CreateLegacyConsumerRng.
            // The result may be negative, which Random accepts.
            int intSeed = BitConverter.ToInt32(hash, 0);
            return new Random(intSeed);
        }

        private static Random CreateLegacyConsumerRng(uint rawSeed, int totalRoomCount, string currentRoomId, string consumerTag)
        {
            // Version(major/minor/patch/build/board) is intentionally absent.
            // Consumer lanes keep POBBlueprintV2 content independent from runtime build identity.
            var writer = new BlueprintCanonicalWriter();
            // The fixed prefix, the field order and the consumer tag all feed the hash. Changing
            // any of them changes every stream derived from a given raw seed.
            writer.WriteString("POB-GAMEPLAY-SCOPED-RNG");
            writer.WriteUInt32(rawSeed);
            writer.WriteInt32(totalRoomCount);
            writer.WriteString(currentRoomId);
            writer.WriteString(consumerTag);

            byte[] hash;
            using (var sha256 = SHA256.Create())
            {
                hash = sha256.ComputeHash(writer.ToArray());
            }

            // Assembles the first four hash bytes little-endian into an int. A fourth byte of 0x80
            // or more makes the seed negative.
            return new Random(hash[0] | (hash[1] << 8) | (hash[2] << 16) | (hash[3] << 24));
        }

        static byte[] ComputeSHA256(string input)
        {
            using (SHA256 sha = SHA256.Create())
            {
                // Text is hashed as its UTF-8 bytes, so non-ASCII seeds or room names hash by
                // those bytes.
                return sha.ComputeHash(Encoding.UTF8.GetBytes(input));
            }
        }
    }
}
