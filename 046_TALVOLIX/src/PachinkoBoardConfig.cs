/*
 * Builds a randomized pachinko board from the ranges and weights stored in this asset.
 * GenerateLayout first draws board dimensions through GenerateBoardParams and then fills the pegs.
 * Preset shapes are stamped before the staggered random grid, so grid pegs avoid them. Slot
 * rewards and the jackpot are then chosen from the finished peg positions, some normal pegs above
 * the jackpot become rotating or moving ones, and the ball spawn X range is taken from the top
 * pegs. The order matters: rewards read peg density, the special-peg pass reads jackpotIndex, and
 * the spawn range needs the final peg set.
 */
using System;
using System.Collections.Generic;
using Sirenix.OdinInspector;
using DALROVO;
using UnityEngine;
using UnityEngine.Scripting.APIUpdating;

namespace TALVOLIX
{
    [CreateAssetMenu(menuName = "TALVOLIX/Pachinko/Board Config")]
    [MovedFrom(true, null, "POB.Runtime", null)]
    public class PachinkoBoardConfig : SerializedScriptableObject
    {
        [Header("Grid")]
        public Vector2Int rowsRange = new Vector2Int(7, 11);
        public Vector2Int colsRange = new Vector2Int(9, 13);
        /// <summary>
        /// Horizontal peg pitch. It is also reused as the unit for overlap checks, the slot-density
        /// falloff, the spawn-range margins and the spawn height band.
        /// </summary>
        public Vector2 pegSpacingX = new Vector2(0.7f, 0.9f);
        public Vector2 pegSpacingY = new Vector2(0.6f, 0.8f);
        public Vector2 pegRadiusRange = new Vector2(0.12f, 0.18f);

        [Header("Bounds Padding")]
        public float horizontalPadding = 1f;
        public float topPadding = 1.5f;
        public float bottomPadding = 1f;

        [Header("Slots")]
        [Min(1)]
        public Vector2Int slotCountRange = new Vector2Int(5, 9);
        /// <summary>
        /// Only a lower bound: GenerateBoardParams raises it to four ball radii, one full ball
        /// diameter doubled, when the ball is large.
        /// </summary>
        public float slotHeight = 1.2f;
        /// <summary>
        /// The x value is forced onto the two outermost slots, the slot rewards are quantized
        /// between x and y, and the jackpot slot is overwritten with 0.
        /// </summary>
        public Vector2Int rewardMinMax = new Vector2Int(5, 100);
        [Min(1)]
        public int rewardStep = 10;

        [Tooltip("普通槽：最小宽度 = ballRadius * normalMinBallScale")]
        public float normalMinBallScale = 5.0f;

        [Tooltip("Jackpot 槽：最小宽度 = ballRadius * jackpotMinBallScale（建议 < normalMinBallScale）")]
        public float jackpotMinBallScale = 3.5f;

        [Header("Slot Visuals")]
        public Color lowRewardColor = Color.gray;
        public Color highRewardColor = new Color(1f, 0.9f, 0.2f);

        [Header("Jackpot")]
        public Color jackpotColor = Color.red;
        public int gameEndJackpotHit = 1;
        
        [Tooltip("Jackpot动画奖励配置数组，随机选择一个播放对应动画并发放奖励")]
        public List<JackpotAnimRewardConfig> jackpotAnimRewardConfigs = new List<JackpotAnimRewardConfig>();
        
        [Tooltip("传入Animator的Int参数名")]
        public string jackpotAnimatorIntParam = "JackpotType";
        

        [Header("Ball")]
        public Vector2 ballToPegRadiusRatioRange = new Vector2(0.6f, 0.9f);
        public Vector2 initialForceXRange = new Vector2(0.4f, 0.8f);
        public Vector2 initialForceYRange = new Vector2(-2.2f, -1.8f);
        public Vector2 spawnPointMoveDurationRange = new Vector2(1, 3);

        public FeedBacksInfo slotFeedBacks;
        public FeedBacksInfo jackpotFeedBacks;
        public FeedBacksInfo ballSpawnFeedBacks;

        [Header("Peg Pattern (Random Density)")]
        [Range(0.2f, 1f)]
        public float basePegDensity = 0.8f;
        [Range(0f, 1f)]
        public float verticalDensityBias = 0.3f;
        [Range(0f, 1f)]
        public float centerClusterStrength = 0.7f;

        [Range(0f, 1f)]
        public float slotRewardNoise = 0.25f;
        [Range(0f, 1f)]
        public float centerRewardBias = 0.5f;

        [Min(0)]
        public int minRotatingCount = 3;
        [Min(0)]
        public int minMovingCount = 3;

        [Header("Preset Shapes & Text")]
        [Range(0.3f, 2f)]
        public float patternScale = 1f;
        public Dictionary<ResourceType, int> ballCost;

        [HeaderAttribute("Mat")]
        public PhysicsMaterial2D ballMaterial;
        public PhysicsMaterial2D wallMaterial;
        
        [NonSerialized]
        private PachinkoBoardParams pachinkoBoardParams;
        [NonSerialized]
        private PachinkoBoardLayout pachinkoBoardLayout;

        public event Action BuildOnce;

        private void Build()
        {
            BuildOnce?.Invoke();
        }
        
        /// <summary>
        /// Draws each dimension from its range and then derives the dependent sizes. Example: 9
        /// cols, spacing X 0.8 and ball radius 0.1 give a content width of 8×0.8+0.2=6.6 and a
        /// board width of 8.6 with padding 1. With 8 rows after the decrement, spacing Y 0.7, slot
        /// height 1.2 and the default paddings, the height is 1.5+4.9+1.2+1=8.6.
        /// </summary>
        public PachinkoBoardParams GenerateBoardParams(System.Random rng)
        {
            var p = new PachinkoBoardParams
            {
                rows = RandomHelper.NextInt(rng, rowsRange),
                cols = RandomHelper.NextInt(rng, colsRange),
                pegSpacingX = RandomHelper.NextFloat(rng, pegSpacingX),
                pegSpacingY = RandomHelper.NextFloat(rng, pegSpacingY),
                pegRadius = RandomHelper.NextFloat(rng, pegRadiusRange),
                slotCount = RandomHelper.NextInt(rng, slotCountRange),
                rewards = rewardMinMax,
                initialForceX = RandomHelper.NextFloat(rng, initialForceXRange),
                initialForceY = RandomHelper.NextFloat(rng, initialForceYRange),
                spawnPointMoveDuration = RandomHelper.NextFloat(rng, spawnPointMoveDurationRange)
            };

            // Drawn after the object initializer, so the sequence of rng calls is fixed: the grid
            // values first, then the ratio.
            float ballRatio = RandomHelper.NextFloat(rng, ballToPegRadiusRatioRange);

            // Ball 半径
            p.ballRadius = p.pegRadius * ballRatio;

            // Slot 高度至少可以完整容纳一个 Ball
            float minSlotHeight = p.ballRadius * 4f;
            p.slotHeight = Mathf.Max(slotHeight, minSlotHeight);
            // Drops one row but never goes below rowsRange.x. For example, with a range of 7..11 a
            // draw of 10 becomes 9, while a draw of 7 stays 7.
            p.rows = Mathf.Max(p.rows - 1, rowsRange.x);
            p.slotCount = Mathf.Max(p.slotCount, 1);

            // Board 尺寸：根据列数和行数自动计算
            float contentWidth = (p.cols - 1) * p.pegSpacingX + p.ballRadius * 2f;
            float boardWidth = contentWidth + horizontalPadding * 2f;
            p.boardWidth = boardWidth;

            // Spacing between the first and last peg rows; the same span is centred on y=0 by
            // GeneratePegs.
            float pegAreaHeight = (p.rows - 1) * p.pegSpacingY;

            float boardHeight = topPadding + pegAreaHeight + p.slotHeight + bottomPadding;
            p.boardHeight = boardHeight;

            pachinkoBoardParams = p;
            
            return p;
        }

        // 生成局内布局（Peg + Slot）
        public PachinkoBoardLayout GenerateLayout(System.Random rng, out PachinkoBoardParams p)
        {
            // This overwrites the out parameter and the cached params; the layout is built from
            // that same p so the peg grid and the board size agree.
            p = GenerateBoardParams(rng);
            
            var layout = new PachinkoBoardLayout();
            // Sized here because GenerateSlotsAndRewards writes into it by index and never
            // allocates it.
            layout.slotRewards = new int[p.slotCount];


            // 生成 Peg
            GeneratePegs(layout, rng, p.rows, p.cols, p.pegSpacingX, p.pegSpacingY);

            // 生成 Slot + Reward（中间高 & 允许有几个 0）
            GenerateSlotsAndRewards(layout, rng, p.boardWidth, p.boardHeight, p.pegSpacingX, p.slotCount, p.slotHeight, p.rewards);

            // 在 Jackpot 槽附近保证有若干个会“动/旋转”的挡板
            EnsureSpecialAroundJackpot(layout, rng, p);

            // Ball 生成范围：根据最上面几行 Peg 的左右位置算出
            ComputeSpawnRange(layout, p.boardWidth, p.pegSpacingX);

            pachinkoBoardLayout = layout;
            
            return layout;
        }
        
        /// <summary>
        /// The grid is centred on the origin. Row 0 sits at +totalHeight and the last row at
        /// -totalHeight, and odd rows shift half a pitch right to stagger them. Positions closer
        /// than 0.6 X-pitch to a stamped pattern peg are skipped.
        /// </summary>
        void GeneratePegs(PachinkoBoardLayout layout, System.Random rng, int rows, int cols, float pSpacingX, float pSpacingY)
        {
            // Clearing first means the pattern stamps and the grid both start from an empty list,
            // even when a layout object is reused.
            layout.pegs.Clear();

            // ===== 随机图案 & 文字 =====
            StampRandomPatterns(layout, rng, rows, cols, pSpacingX, pSpacingY);

            // ===== 随机密度 Peg =====
            // 顶部往下密度自然变化，可调 verticalDensityBias
            // 中心区域更密，可调 centerClusterStrength

            float totalHeight = (rows - 1) * 0.5f * pSpacingY;
            float startX = -(cols - 1) * 0.5f * pSpacingX;

            // 随机一下中心簇的形状
            int clusterMode = rng.Next(0, 3); // 0: 高斯，1: 反高斯(边缘更密)，2: 近似均匀

            for (int row = 0; row < rows; row++)
            {
                float offsetX = (row & 1) == 0 ? 0f : pSpacingX * 0.5f;
                // A single-row board uses tRow 0, which avoids dividing by zero.
                float tRow = rows <= 1 ? 0f : (float)row / (rows - 1);
                float rowVerticalFactor = Mathf.Lerp(1f, 1f - verticalDensityBias, tRow);

                for (int col = 0; col < cols; col++)
                {
                    float x = startX + offsetX + col * pSpacingX;
                    float y = totalHeight - row * pSpacingY;

                    // 避免明显重叠
                    if (IsPegOccupied(layout.pegs, x, y, pSpacingX * 0.6f))
                    {
                        continue;
                    }

                    // 归一化 |x| 到 [0, 1], 0 = 中心，1 = 边缘
                    float tCol = Mathf.Abs(cols <= 1 ? 0f : (float)col / (cols - 1) * 2f - 1f); // [0,1]

                    float horizontalFactor = 1f;
                    switch (clusterMode)
                    {
                        case 0:
                            // 中间密检测（高斯）
                            horizontalFactor = Mathf.Lerp(1f, Mathf.Exp(-tCol * 2f), centerClusterStrength);
                            break;
                        case 1:
                            // 边缘密检测（反高斯）
                            horizontalFactor =
                                Mathf.Lerp(1f, 1f - Mathf.Exp(-tCol * 2f), centerClusterStrength);
                            break;
                        case 2:
                            // 比较平均检测
                            horizontalFactor = 1f;
                            break;
                    }

                    float density = basePegDensity * rowVerticalFactor * horizontalFactor;

                    // 加一点随机扰动
                    float jitter = (float)(rng.NextDouble() * 0.3 - 0.15);
                    float prob = Mathf.Clamp01(density + jitter);

                    // A second draw decides whether the peg is kept, so every grid position that
                    // passes the overlap check consumes two random numbers, and kept positions
                    // consume a third for the kind.
                    if (rng.NextDouble() > prob)
                    {
                        continue;
                    }

                    // Peg 类型概率：普通 / 弹力 / 重物 / 危险
                    var kind = GetRandomPegKind(rng, tRow);

                    var inst = new PegInstance
                    {
                        position = new Vector2(x, y),
                        kind = kind
                    };

                    layout.pegs.Add(inst);
                }
            }

            // 极端情况：如果因为随机完全没生成 Peg，就至少画一行中间的
            if (layout.pegs.Count == 0)
            {
                int centerRow = rows / 2;
                float offsetX = (centerRow & 1) == 0 ? 0f : pSpacingX * 0.5f;

                for (int col = 0; col < cols; col++)
                {
                    float x = startX + offsetX + col * pSpacingX;
                    float y = totalHeight - centerRow * pSpacingY;

                    layout.pegs.Add(new PegInstance
                    {
                        position = new Vector2(x, y),
                        kind = PegKind.Normal
                    });
                }
            }
        }

        // 保证 Jackpot 槽上方附近的每一排有若干个会动的挡板（只替换类型，不新增数量）
        private void EnsureSpecialAroundJackpot(PachinkoBoardLayout layout, System.Random rng, PachinkoBoardParams p)
        {
            // Alters only the kind of existing pegs. Every Normal peg above the slot line within
            // 1.5 slot widths of the jackpot centre is grouped into a row by its height, and each
            // row converts up to desiredSpecialCount pegs.
            if (layout.pegs == null || layout.pegs.Count == 0)
            {
                return;
            }

            int jackpotIndex = layout.jackpotIndex;
            int slotCount = p.slotCount;
            if (jackpotIndex < 0 || slotCount <= 0)
            {
                return;
            }

            float halfWidth = p.boardWidth * 0.5f;
            // Uses the same slot-line formula as GenerateSlotsAndRewards, so both methods agree on
            // where the slots end.
            float slotsBottom = -p.boardHeight * 0.5f + p.slotHeight * 0.5f + 0.2f;

            // Jackpot 槽在 X 轴上的中心
            float t = (jackpotIndex + 0.5f) / slotCount;
            // Uses the same mapping as the slot centres in GenerateSlotsAndRewards. With 5 slots
            // and jackpot 2, t=0.5 and jackpotX=0.
            float jackpotX = Mathf.Lerp(-halfWidth, halfWidth, t);

            // 仅考虑离 jackpot 较近的一片区域，用作“邻近 Peg”
            float maxDistanceX = p.boardWidth / slotCount * 1.5f;

            // 邻域下边界（最靠近 jackpot 的那一排）的高度
            float nearestRowY = slotsBottom + p.pegSpacingY * 0.5f;

            // 统一下限：至少 1 个
            int desiredSpecialCount = Mathf.Max(1, Mathf.Min(minRotatingCount, minMovingCount));

            // 按行收集 jackpot 附近的候选 Peg
            var candidates = new Dictionary<int, List<PegInstance>>();

            foreach (var peg in layout.pegs)
            {
                if (peg.kind != PegKind.Normal)
                {
                    continue; // 已经是特殊 Peg 的，不参与本次替换（也不计数）
                }

                if (peg.position.y <= nearestRowY)
                {
                    continue;
                }

                if (Mathf.Abs(peg.position.x - jackpotX) > maxDistanceX)
                {
                    continue;
                }

                // Pegs at about the same height share a key, measured in Y-pitch units above
                // nearestRowY. The Max stops a division by zero when the spacing is 0.
                int row = Mathf.RoundToInt((peg.position.y - nearestRowY) / Mathf.Max(p.pegSpacingY, 0.001f));

                if (!candidates.TryGetValue(row, out var list))
                {
                    list = new List<PegInstance>();
                    candidates[row] = list;
                }

                list.Add(peg);
            }

            if (candidates.Count == 0)
            {
                return;
            }

            // 每行独立 shuffle，并按要求数量替换为动/旋转 Peg
            var sortedRows = new List<int>(candidates.Keys);
            // Sorting makes the per-row shuffles consume random numbers in ascending row order
            // instead of dictionary enumeration order.
            sortedRows.Sort();

            foreach (int row in sortedRows)
            {
                var list = candidates[row];
                if (list.Count == 0)
                {
                    continue;
                }

                // Fisher-Yates shuffle
                for (int i = list.Count - 1; i > 0; i--)
                {
                    int j = rng.Next(0, i + 1);
                    (list[i], list[j]) = (list[j], list[i]);
                }

                // With take 3, the shuffled positions 0 and 2 become RotatingCross and position 1
                // becomes MovingPaddle.
                int take = Mathf.Min(desiredSpecialCount, list.Count);
                for (int i = 0; i < take; i++)
                {
                    var peg = list[i];
                    if (peg.kind != PegKind.Normal)
                    {
                        continue;
                    }

                    // 间隔替换：用 i & 1 交替选动或旋转
                    if ((i & 1) == 0)
                    {
                        peg.kind = PegKind.RotatingCross;
                    }
                    else
                    {
                        peg.kind = PegKind.MovingPaddle;
                    }
                }
            }
        }

        /// <summary>
        /// Performs a weighted pick over four kinds. At tRow 0 the weights are 1, 0.6, 0.2 and
        /// 0.12, a total of 1.92, so Normal comes out about 52% of the time. At tRow 1 they are 1,
        /// 0.2, 0.8 and 0.12, so Heavy rises from about 10% to about 38%.
        /// </summary>
        PegKind GetRandomPegKind(System.Random rng, float tRow)
        {
            // 越往下特殊 peg 稍微多一点
            double normalWeight = 1.0;
            double bouncyWeight = Mathf.Lerp(0.6f, 0.2f, tRow);
            double heavyWeight = Mathf.Lerp(0.2f, 0.8f, tRow);
            double hazardWeight = 0.12;

            double total = normalWeight + bouncyWeight + heavyWeight + hazardWeight;
            // r lies in [0, total); subtracting each weight in turn walks it into the bucket it
            // falls in, and whatever passes all three checks is Hazard.
            double r = rng.NextDouble() * total;

            if (r < normalWeight)
            {
                return PegKind.Normal;
            }

            r -= normalWeight;
            if (r < bouncyWeight)
            {
                return PegKind.Bouncy;
            }

            r -= bouncyWeight;
            if (r < heavyWeight)
            {
                return PegKind.Heavy;
            }

            return PegKind.Hazard;
        }

        // 是否与现有 Peg 距离太近（简单 O(n^2) 检测，规模很小问题不大）
        bool IsPegOccupied(List<PegInstance> pegs, float x, float y, float minDist)
        {
            // Compares squared distances to avoid square roots; strict less-than means a peg
            // exactly minDist away does not block the position.
            float minSqr = minDist * minDist;
            Vector2 p = new Vector2(x, y);

            foreach (var inst in pegs)
            {
                if ((inst.position - p).sqrMagnitude < minSqr)
                {
                    return true;
                }
            }

            return false;
        }
        
        
        // 在 [min, max) 范围内随机一个浮点数
        static float RandRange(System.Random rng, float min, float max)
        {
            // Used by StampRandomPatterns to pick shape centres.
            return (float)(min + (max - min) * rng.NextDouble());
        }

        // 随机选择图案 / 文字，以目标 Peg 类型添加到 layout.pegs
        void StampRandomPatterns(PachinkoBoardLayout layout, System.Random rng,
            int rows, int cols, float pSpacingX, float pSpacingY)
        {
            // 根据 Peg 间距算出一个“字符格”的大小
            float cellX = pSpacingX * patternScale;
            // Places 1 to 3 shapes around the middle and upper part of the peg field: x stays
            // within ±40% of the half width, and y runs from 10% below centre to 60% above. Only
            // draws 0–3 stamp something; draws 4–6 leave that iteration empty.
            float cellY = pSpacingY * patternScale;

            // 在板子中上方选一个区域放图案（避免压住底部槽）
            float halfWidth = (cols - 1) * 0.5f * pSpacingX;
            float halfHeight = (rows - 1) * 0.5f * pSpacingY;

            int patternCount = rng.Next(1, 4);

            for (int i = 0; i < patternCount; i++)
            {
                // 在板子上半部分随机一个中心点（放在中心区域附近）
                float x = RandRange(rng, -halfWidth * 0.4f, halfWidth * 0.4f);
                float y = RandRange(rng, -halfHeight * 0.1f, halfHeight * 0.6f);

                Vector2 center = new Vector2(x, y);
                int type = rng.Next(0, 7);

                switch (type)
                {
                    case 0:
                        StampAsciiPattern(layout, HeartPattern, center, cellX, cellY, PegKind.Pattern);
                        break;
                    case 1:
                        StampAsciiPattern(layout, DiamondPattern, center, cellX, cellY, PegKind.Pattern);
                        break;
                    case 2:
                        StampAsciiPattern(layout, CrossPattern, center, cellX, cellY, PegKind.Pattern);
                        break;
                    case 3:
                        StampTextPOB(layout, center, cellX, cellY);
                        break;
                }
            }
        }

        /// <summary>
        /// 在给定中心点绘制 "POB" 三个字母（像素风格）。
        /// </summary>
        void StampTextPOB(PachinkoBoardLayout layout, Vector2 center,
            float cellX, float cellY)
        {
            // 字符间距：外部适当拉开一点，避免过于粘连
            float letterSpacing = cellX * 4f; // 中心之间的水平距离 = 4 * letterWidth

            // The letters are four cells wide and their centres are four cells apart, so the outer
            // columns of neighbouring letters lie one cell apart.
            Vector2 centerP = center + new Vector2(-letterSpacing, 0f); // P
            Vector2 centerO = center;                                    // O
            Vector2 centerB = center + new Vector2(letterSpacing, 0f);   // B

            StampAsciiPattern(layout, TextP, centerP, cellX, cellY, PegKind.TextP);
            StampAsciiPattern(layout, TextO, centerO, cellX, cellY, PegKind.TextO);
            StampAsciiPattern(layout, TextB, centerB, cellX, cellY, PegKind.TextB);
        }
        
        // ASCII PEG pattern
        void StampAsciiPattern(PachinkoBoardLayout layout, string[] lines,
            Vector2 center, float cellSizeX, float cellSizeY, PegKind kind)
        {
            // Any character other than space or '.' places a peg. The shape is centred on the
            // longest line, with row 0 at the top because dy shrinks as r grows. Example: the
            // 12-character heart gives halfCols 5.5, so column 0 lands 5.5 cells left of the
            // centre.
            if (lines == null || lines.Length == 0)
            {
                return;
            }

            int rows = lines.Length;
            int maxCols = 0;
            foreach (var line in lines)
            {
                maxCols = Mathf.Max(maxCols, line.Length);
            }

            // 让 pattern 在 center 周围大致居中
            float halfCols = (maxCols - 1) * 0.5f;
            float halfRows = (rows - 1) * 0.5f;

            for (int r = 0; r < rows; r++)
            {
                string line = lines[r];
                for (int c = 0; c < line.Length; c++)
                {
                    char ch = line[c];
                    if (ch == ' ' || ch == '.')
                    {
                        continue; // 空白或占位
                    }

                    float dx = (c - halfCols) * cellSizeX;
                    float dy = (halfRows - r) * cellSizeY;

                    float x = center.x + dx;
                    float y = center.y + dy;

                    // 避免离其他 Peg 太近
                    if (IsPegOccupied(layout.pegs, x, y, Mathf.Min(cellSizeX, cellSizeY) * 0.6f))
                    {
                        continue;
                    }

                    layout.pegs.Add(new PegInstance
                    {
                        position = new Vector2(x, y),
                        kind = kind
                    });
                }
            }
        }

        // ASCII 图案：'x' 处以目标 PegKind 添加 Peg
        private static readonly string[] HeartPattern = new[]
        {
            " .xx....xx. ",
            " xxxx..xxxx ",
            " .xxxxxxxx. ",
            " ..xxxxxx.. ",
            " ...xxxx... ",
            " ....xx.... "
        };

        /// <summary>
        /// Eleven characters wide; the padding spaces widen the centring span but never place pegs.
        /// </summary>
        private static readonly string[] DiamondPattern = new[]
        {
            " ....x.... ",
            " ...xxx... ",
            " ..xxxxx.. ",
            " ...xxx... ",
            " ....x.... "
        };

        /// <summary>
        /// Has no padding, so its centre column sits exactly on the stamp centre.
        /// </summary>
        private static readonly string[] CrossPattern = new[]
        {
            "  x  ",
            "  x  ",
            "xxxxx",
            "  x  ",
            "  x  "
        };

        // 3 个 5x4 的字母：P、O、B（'x' 表示 Peg 的位置，空格 / '.' 表示“尽量不要放 Peg”）
        private static readonly string[] TextP = new[]
        {
            "xxx.",
            "x..x",
            "xxx.",
            "x...",
            "x..."
        };

        /// <summary>
        /// The spaces inside the letter count as empty cells, just like '.'.
        /// </summary>
        private static readonly string[] TextO = new[]
        {
            ".xx.",
            "x  x",
            "x  x",
            "x  x",
            " xx "
        };

        private static readonly string[] TextB = new[]
        {
            "xxx ",
            "x  x",
            "xxx ",
            "x  x",
            "xxx "
        };
        
        /// <summary>
        /// Scores each slot by how few pegs sit above it and how central it is, then rolls a high
        /// or low reward band from that score. The two outer slots are forced to the minimum
        /// reward, and the jackpot is placed on the best-scoring allowed inner slot, where the
        /// reward is set to 0.
        /// </summary>
        void GenerateSlotsAndRewards(
            PachinkoBoardLayout layout,
            System.Random rng,
            float boardWidth,
            float boardHeight,
            float pSpacingX,
            int slotCount,
            float sHeight,
            Vector2Int rewardRange)
        {
            float halfWidth = boardWidth * 0.5f;
            float slotsBottom = -boardHeight * 0.5f + sHeight * 0.5f + 0.2f;

            // 先统计每个槽上方 Peg 的聚集程度
            float[] density = new float[slotCount];

            foreach (var peg in layout.pegs)
            {
                // The cutoff mixes the slot line with a fraction of the X pitch; pegs at or below
                // it are not counted for any slot.
                if (peg.position.y <= slotsBottom + pSpacingX * 0.2f)
                {
                    continue; // 只统计槽顶以上的 Peg
                }

                for (int i = 0; i < slotCount; i++)
                {
                    float t = (i + 0.5f) / slotCount;
                    float cx = Mathf.Lerp(-halfWidth, halfWidth, t);
                    float dx = (peg.position.x - cx) / pSpacingX;
                    // A Gaussian falloff in units of X pitch: a peg right over a slot centre adds
                    // 1, a peg one pitch away adds about 0.37, and a peg two pitches away adds
                    // about 0.02.
                    float w = Mathf.Exp(-dx * dx); // 距离越近，权重越大
                    density[i] += w;
                }
            }

            // 归一化密度
            float minD = float.MaxValue;
            float maxD = float.MinValue;
            foreach (var d in density)
            {
                minD = Mathf.Min(minD, d);
                maxD = Mathf.Max(maxD, d);
            }

            float centerIdx = (slotCount - 1) * 0.5f;
            float maxIndexOffset = centerRewardBias;

            float[] centerScore = new float[slotCount];

            // 生成 Reward
            for (int i = 0; i < slotCount; i++)
            {
                // 距离中心比例 0..1（0 = 最中间, 1 = 最左/最右）
                float offset = Mathf.Abs(i - centerIdx) / (centerIdx + 1e-5f);

                // 基础中心度：中间越大
                float centerWeightByOffset = 1f - offset;

                // 密度归一化
                float norm = (maxD - minD <= 1e-5f)
                    ? 1.0f - offset
                    : (density[i] - minD) / (maxD - minD + 1e-5f);
                
                // 综合中心度
                float centerWeight = Mathf.Lerp(1f - norm, centerWeightByOffset, centerRewardBias);
                centerScore[i] = centerWeight;

                float highBandProb = Mathf.Lerp(0.05f, 0.35f, centerWeight);
                // Slots beyond the allowed offset can never roll the high band, although noise can
                // still lift a low-band factor slightly.
                if (offset > maxIndexOffset)
                    highBandProb = 0f;

                bool isHighBand = rng.NextDouble() < highBandProb;
                float rBase = (float)rng.NextDouble();
                // isHighBand picks the high band 0.6..1.0 of the reward range, and
                // the other case the low band 0.0..0.3; the exponents skew the high band upward
                // and the low band downward.
                float baseT = isHighBand
                    ? Mathf.Lerp(0.6f, 1.0f, Mathf.Pow(rBase, 0.4f))
                    : Mathf.Lerp(0.0f, 0.3f, Mathf.Pow(rBase, 1.4f));

                float noise = (float)(rng.NextDouble() * 2.0 - 1.0) * slotRewardNoise * 0.4f;
                float factor = Mathf.Clamp01(baseT + noise);

                // The local function below reads rewardStep and rewardRange through closure.
                layout.slotRewards[i] = Quantize(factor);

                // 使用 Quantize 按 rewardStep 对齐到奖励范围内
                int Quantize(float factor)
                {
                    factor = Mathf.Clamp01(factor);

                    float rawFloat = Mathf.Lerp(rewardRange.x, rewardRange.y, factor);
                    int raw = Mathf.RoundToInt(rawFloat);

                    int step = rewardStep;
                    // Example: range 5..100, step 10, factor 0.5 gives 52.5, which rounds to 52
                    // and snaps to 50. With a range starting at 3, a raw 3 snaps to 0 and the
                    // clamp lifts it back to 3.
                    int res = Mathf.RoundToInt(raw / (float)step) * step;
                    res = Mathf.Clamp(res, rewardRange.x, rewardRange.y);
                    return res;
                }
            }

            // This runs after the loop, so the edge rewards override whatever was rolled for them;
            // with one slot, the single slot is set here and then replaced by the jackpot.
            if (slotCount >= 1)
            {
                layout.slotRewards[0] = rewardRange.x;
            }

            if (slotCount >= 2)
            {
                layout.slotRewards[slotCount - 1] = rewardRange.x;
            }

            // Jackpot 槽：centerScore 最大且允许的索引范围内
            int jackpotIdx = -1;
            float bestScore = -1f;

            for (int i = 0; i < slotCount; i++)
            {
                // The ends are excluded so that the jackpot never falls on a slot that was just
                // forced to the minimum reward.
                if (i == 0 || i == slotCount - 1)
                {
                    continue;
                }
                    
                float offset = Mathf.Abs(i - centerIdx) / (centerIdx + 1e-5f);
                if (offset > maxIndexOffset)
                {
                    continue; // 不允许靠边
                }

                if (centerScore[i] > bestScore)
                {
                    bestScore = centerScore[i];
                    jackpotIdx = i;
                }
            }

            // Reached when every inner slot is excluded, for example with one or two slots or a
            // very small centerRewardBias. With a single slot the result is 0.
            if (jackpotIdx < 0)
            {
                // 极端情况：都不满足条件就用最中间
                jackpotIdx = Mathf.Clamp(Mathf.RoundToInt(centerIdx), 0, slotCount - 1);
            }

            layout.jackpotIndex = jackpotIdx;
            layout.slotRewards[jackpotIdx] = 0; // 用 0 作为大奖触发槽
        }

        /// <summary>
        /// Finds the highest peg and collects the X extent of all pegs within two X pitches below
        /// it. That extent is shrunk by half a pitch, kept inside the board minus that margin, and
        /// widened to ±one pitch around its midpoint if it ends up 0.1 or narrower. Example: top
        /// pegs from −3 to 3, pitch 0.8 and width 8.6 give a spawn range of −2.6 to 2.6.
        /// </summary>
        void ComputeSpawnRange(PachinkoBoardLayout layout, float boardWidth, float pSpacingX)
        {
            float halfWidth = boardWidth * 0.5f;

            // Without pegs there is no top row to measure, so a fixed band of 30% of the half
            // width on each side of centre is used.
            if (layout.pegs.Count == 0)
            {
                layout.spawnMinX = -halfWidth * 0.3f;
                layout.spawnMaxX = halfWidth * 0.3f;
                return;
            }

            float maxY = float.MinValue;
            foreach (var inst in layout.pegs)
            {
                maxY = Mathf.Max(maxY, inst.position.y);
            }

            float yThreshold = maxY - pSpacingX * 2f;
            float minX = float.MaxValue;
            float maxX = float.MinValue;

            foreach (var inst in layout.pegs)
            {
                if (inst.position.y < yThreshold)
                {
                    continue;
                }

                minX = Mathf.Min(minX, inst.position.x);
                maxX = Mathf.Max(maxX, inst.position.x);
            }

            if (minX > maxX)
            {
                // fallback 保险
                minX = -halfWidth * 0.3f;
                maxX = halfWidth * 0.3f;
            }

            // 再往内缩一点，避免紧贴边缘
            float margin = pSpacingX * 0.5f;
            minX += margin;
            maxX -= margin;

            // 把结果限制在更稳妥的内部区域（比 halfWidth-一小段 还要再收一圈）
            float innerLimit = halfWidth - margin;
            // Clamping both ends independently can collapse or invert the range, which the width
            // check below then repairs.
            minX = Mathf.Clamp(minX, -innerLimit, innerLimit);
            maxX = Mathf.Clamp(maxX, -innerLimit, innerLimit);

            // 至少保证 X 范围有一定宽度
            if (maxX <= minX + 0.1f)
            {
                float mid = 0.5f * (minX + maxX);
                minX = mid - pSpacingX;
                maxX = mid + pSpacingX;
            }

            layout.spawnMinX = minX;
            layout.spawnMaxX = maxX;
        }
    }
}
