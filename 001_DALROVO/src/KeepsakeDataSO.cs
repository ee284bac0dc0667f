/*
 * Builds tooltip text for keepsake levels tied to an NPC relationship. The instance method shows
 * this level and, when a next level is given, an upgrade header with that level's required
 * relationship plus its text. The static method shows only the next level's unlock header and
 * text. Both reset and fill the shared builder sb. The single-keepsake overload builds its own
 * string without touching sb, so it can be called mid-build.
 */
using DALROVO.POBUtilities;
using UnityEngine;

namespace DALROVO
{
    #region 纪念品与关系（数据与状态）
    [CreateAssetMenu(fileName = "KeepsakeConfig", menuName = "POB/ConfigData/KeepsakeConfig")]
    public class KeepsakeDataSO : POBItemDataSO
    {
        /// <summary>
        /// 图标
        /// </summary>
        [field: SerializeField] public Sprite Icon { get; private set; }

        /// <summary>
        /// 关联某个NPC纪念品所需要的关系值
        /// </summary>
        [field: SerializeField] public int RequiredRelationship { get; private set; }

        /// <summary>
        /// The nested calls pass parseTerms false, so highlighting runs once over the finished
        /// text.
        /// </summary>
        public string GetKeepsakeDes(string actor, int currentRelation, KeepsakeDataSO nextKeepsake, bool parseTerms = true)
        {
            sb.Clear();
            // 添加当前等级描述
            sb.Append("<size=120%>");
            sb.Append(GetKeepsakeDes(false, false));
            sb.Append("</size>");
            // Without a next level, the result is just the current level block.
            if (nextKeepsake != null)
            {
                var actorName = textConfig.NPCName.GetText(actor);
                var relationship = textConfig.UIContent.GetText("Relationship");
                var upgrade = textConfig.UIContent.GetText("Upgrade");
                sb.Append("\n\n");
                sb.Append("<size=120%>");
                sb.Append($"{actorName} {relationship}: {nextKeepsake.RequiredRelationship} {upgrade}".StringColor(textConfig.NextColor));
                sb.Append("</size>\n");
                sb.Append(nextKeepsake.GetKeepsakeDes(false, true));
            }

            return parseTerms ? sb.ToString().ParseAndHighlightTerms() : sb.ToString();
        }

        public static string GetLockedKeepsakeDes(string actor, KeepsakeDataSO nextKeepsake)
        {
            // With no next keepsake, only the NPC name is returned, or an empty string if the name
            // has no entry.
            if (nextKeepsake == null)
            {
                return textConfig.NPCName.GetText(actor) ?? "";
            }

            var actorName = textConfig.NPCName.GetText(actor);
            var relationship = textConfig.UIContent.GetText("Relationship");
            var unlock = textConfig.UIContent.GetText("Unlock");
            sb.Clear();
            sb.Append("<size=120%>");
            sb.Append($"{actorName} {relationship}: {nextKeepsake.RequiredRelationship} {unlock}".StringColor(textConfig.NextColor));
            sb.Append("</size>\n\n");
            sb.Append(nextKeepsake.GetKeepsakeDes(false, true));
            // Unlike the instance overload, this result never goes through ParseAndHighlightTerms.
            return sb.ToString();
        }

        public string GetKeepsakeDes(bool parseTerms = true, bool asNextLevel = false)
        {
            string id = ID;
            var idColor = asNextLevel ? textConfig.NextColor : textConfig.IDColor;
            var despColor = asNextLevel ? textConfig.NextDesColor : textConfig.DesColor;
            string des = textConfig.KeepsakeDes.StringColor(id, despColor);
            // Example: a RequiredRelationship of 5 yields "[Name [5]]" on the first line, with the
            // description below it.
            string req = $" [{RequiredRelationship}]";
            string contend = "[" + textConfig.KeepsakeName.StringColor(id, idColor) + req + "]\n" + des;

            return parseTerms ? contend.ParseAndHighlightTerms() : contend;
        }
    }
    #endregion
}
