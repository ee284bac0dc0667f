namespace DALROVO
{
    public enum RoomType
    {
        Battle,             // 战斗
        Challenge,          // 挑战
        Lab,                // 实验
        Boss,               // 大BOSS
        MidBoss,            // 中BOSS
        SafeRoom,           // 休息
        StartRoom,          // 开始
        Shop,               // 商店
        DarkShop,           // 地下商店
        HotSpring,          // 温泉房
        EndRoom,            // 通关结算
        CatBarRoom,         // 猫吧屋
        EndlessRoom,        // 无尽
        CurseRoom,          // 诅咒房
        TransitionRoom,     // 过渡房
        ParkourRoom,        // 跑酷
        RoomTower,          // 小尖塔
        GamblingRoom,       // 赌博
        TrainingRoom,       // 训练场
        TarotRoom,          // 塔罗牌
        CycleEndRoom,       // 轮回终止
        BaseShip,           // 基地-家园
        ExtractionBase,     // 基地-撤离基地
        ExtractionRaid,     // 出击
        RunCatBarRoom,      // 单局猫吧屋
    }
}
