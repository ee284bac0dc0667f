/*
 * Sets up a pooled visual effect. When created, it can switch its Animator to unscaled time and
 * puts the object and its children on the particle layer. Each time it is enabled, it can turn to
 * a random Z angle. A finish method returns it to the asset pool.
 */
using DALROVO;
using DALROVO.AssetsSystem;
using UnityEngine;

public class EffectController : MonoBehaviour
{
    //特效动画器
    private Animator animator;

    //时间不受TimeScale时间缩放影响
    [SerializeField] private bool unscaledTime;

    //特效随机自旋转
    [SerializeField] private bool randomRotation;

    private void Awake()
    {
        //获取animator
        animator = this.GetComponent<Animator>();
        //设置动画器更新模式为UnscaledTime，动画器将使用Time.realtimeSinceStartup来更新速度和事件派发
        if (unscaledTime && animator != null)
        {
            // This is set only in Awake, so changing unscaledTime afterwards does not affect this
            // instance.
            animator.updateMode = AnimatorUpdateMode.UnscaledTime;
        }

        //设置该物体以及子物体层级
        this.gameObject.SetLayerOnAll(LayerMask.NameToLayer(POBLayer.Particle.ToString()));
    }

    private void OnEnable()
    {
        //特效自旋转
        if (!randomRotation) return;
        // OnEnable runs again each time a pooled instance is reused, so every reuse gets a new
        // angle.
        Quaternion rotate = Quaternion.Euler(0f, 0f, Random.Range(0f, 360f));
        this.transform.rotation = rotate;
    }


    //动画播放完成后禁用对象
    private void FinishAnimDisable()
    {
        AssetsManager.ReturnObjectToPool(this.gameObject, false, false);
    }
}
