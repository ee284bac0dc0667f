/// <summary>
/// 动画事件类型枚举
/// </summary>
/// <remarks>
/// 定义游戏中可触发的各种动画事件类型。
/// 包括移动、攻击、防御、闪避、瞬移等动作的开始和结束事件。
/// 这些事件用于触发相关的游戏逻辑和效果。
/// 例如：移动开始/结束、攻击开始/结束、防御窗口设置、闪避开始/结束等。
/// </remarks>
public enum AnimationEventType
{
    MoveStart,
    MoveFinish,
    AttackStart,
    AttackFinish,
    /// <summary>
    /// Start and finish events come in pairs; the window stays open between them.
    /// </summary>
    SetParryWindowStart,
    SetParryWindowFinish,
    Anticipation,
    AnimationFinished,  //动画结束
    TeleportStart,      //瞬移开始
    TeleportFinish,     //瞬移结束
    Flip,               //翻转士兵
    FeedBacks,          //反馈效果
    DodgeStart,         //闪避开始
    DodgeFinish,        //闪避结束
    /// <summary>
    /// MoveTo has its own start and finish events, separate from MoveStart and MoveFinish.
    /// </summary>
    MoveTo,                 //移动到某位置
    MoveToStart,            //移动到某位置开始
    MoveToFinish,           //移动到某位置结束
    JackpotReward           //Pachinko jackpot reward frame
}
