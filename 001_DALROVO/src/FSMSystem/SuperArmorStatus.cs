/*
 * Grants super armor and dodge while its state is active, using private token objects so each
 * source is set and cleared on the receivers on its own. On enter it applies the configured armor
 * level and dodge flag. Animation events toggle a separate dodge token, super armor events set a
 * new level under the state token, and exit clears all three tokens.
 */
using static AnimationEventType;

namespace DALROVO.FSMSystem{
    public class SuperArmorStatus : StateComponent<SuperArmorStatusData>{
        public override void OnEnter(){
            knockBackReceiver.SetOwnedSuperArmor(stateSuperArmorToken, data.Level.SuperArmorLevel);

            if (data.Level.Dodge){
                damageReceiver.SetOwnedDodge(stateDodgeToken, true);
            }else{
                damageReceiver.ClearOwnedDodge(stateDodgeToken);
            }
        }

        public override void OnExit(){
            knockBackReceiver.ClearOwnedSuperArmor(stateSuperArmorToken);
            damageReceiver.ClearOwnedDodge(stateDodgeToken);
            // Clearing the animation token here covers a DodgeStart with no DodgeFinish before the
            // state ends.
            damageReceiver.ClearOwnedDodge(animationDodgeToken);
        }

        public override void OnAnimationEvent(AnimationEventType animationEventType){
            switch (animationEventType){
                case DodgeStart:
                    damageReceiver.SetOwnedDodge(animationDodgeToken, true);
                    break;
                case DodgeFinish:
                    damageReceiver.ClearOwnedDodge(animationDodgeToken);
                    break;
            }
        }

        public override void OnSuperArmorEvent(SuperArmorLevel superArmorLevel){
            knockBackReceiver.SetOwnedSuperArmor(stateSuperArmorToken, superArmorLevel);
        }

        private readonly object stateSuperArmorToken = new object();
        private readonly object stateDodgeToken = new object();
        private readonly object animationDodgeToken = new object();
    }
}
