namespace DALROVO
{
    /// <summary>
    /// UnRegisterPanel (0) means no panel. WeaponForgePanel is 33, and 34 is skipped.
    /// </summary>
    public enum POBPanelKey
    {
        UnRegisterPanel,//空
        PausePanel,//暂停菜单
        SettingPanel,//设置
        InventoryPanel,//库存
        Dialogue,//对话
        CardSelectorPanel,//卡牌
        TalentUI,//天赋
        WeaponSelectorPanel,//武器锻造台
        ConsolePanel,
        DifficultyPanel,//难度
        StartPanel,//主菜单
        ClassSelectorPanel,//职业
        ScorePanel,//成绩单
        CGPanel,
        CollectionPanel,//图鉴
        NpcCollectionPanel,//NPC图鉴
        CatBarRestockPanel,//猫吧屋-补货面板
        CatBarKitchenPanel,//猫吧屋-厨房面板
        CatBarMenuPanel,//猫吧屋-菜单面板
        CatBarRecipePanel,//猫吧屋-配方书面板
        KeepsakePanel,//纪念品
        LeaderBoardsPanel,//排行
        TowerPanel,//尖塔
        MusicPlayerPanel,//音乐播放器
        ConfirmPanel,//确认菜单
        BugReportPanel,//漏洞举报
        HelpInfoPanel,//帮助信息
        IdleModePanel,  // 挂机模式
        MessagePanel,//消息提示面板
        SaveSlotPanel,// 存档槽管理
        MatchHistoryPanel,// 战绩
        TarotPanel,//塔罗
        FateBalancePanel,//命运平衡
        WeaponForgePanel,//武器打造
        /// <summary>
        /// This is pinned to 35 so its value stays fixed. The members after it continue from 36, so
        /// insert new panels only at the end.
        /// </summary>
        QuestBoardPanel = 35, // 任务栏(独立替代HUD内置任务面板)
        RelicSelectorPanel,//遗物替换
        DroneSelectorPanel,//无人机替换
        DroneIncubationPanel,//无人机孵化槽详情
        WeaponRerollPanel,//武器强化
        ExtractionBasePanel,//撤离基地
        AchievementPanel,//成就奖杯
        ArchivePanel,// 资料档案（案例+生态：案情倒排、武器/驱避档案）
        ExtractionCorpseLootPanel,//撤离扰尸
        ExtractionStashGridPanel,//撤离仓库
        ExtractionRecoveryPanel,//撤离治疗
        ExtractionMerchantPanel,//撤离商人
        ExtractionCraftingPanel,//撤离工作台
        ExtractionMedicalPanel,//撤离医疗
        ExtractionRaidInventoryPanel,//撤离实战库存
    }
}
