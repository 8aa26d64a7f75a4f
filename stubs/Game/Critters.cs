// Stand-in for the game's critters (not the real game): a fish that holds still in the water and
// falls out of it, and a bird that hovers, each idle unless something drives its fixed update.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Fish : MonoBehaviour
{
    public static List<Fish> Instances { get; } = new List<Fish>();

    public string m_name = "";
    public float m_speed = 2f;
    public float m_acceleration = 5f;
    public float m_avoidSpeedScale = 2f;
    public float m_height = 0.2f;
    public float m_turnRate = 90f;

    // The water surface height at the fish; -10000 with no water.
    private float m_inWater = -10000f;

    private void Awake() => Instances.Add(this);

    private void OnDestroy() => Instances.Remove(this);

    // The game loop's step: finds the water, keeps the fish out of the ground, then updates it.
    private void FixedUpdate()
    {
        var zones = ZoneSystem.instance;
        m_inWater = zones ? zones.m_waterLevel : -10000f;
        Vector3 pos = transform.position;
        if (zones && zones.GetSolidHeight(pos, out float ground, 1000) && pos.y < ground)
        {
            pos.y = ground;
            transform.position = pos;
            var body = GetComponent<Rigidbody>();
            if (body)
                body.linearVelocity = new Vector3(body.linearVelocity.x, 0f, body.linearVelocity.z);
        }
        CustomFixedUpdate(Time.fixedDeltaTime);
    }

    // Idle: in the water the fish holds still; above it, gravity takes it.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CustomFixedUpdate(float fixedDeltaTime)
    {
        var body = GetComponent<Rigidbody>();
        if (!body)
            return;
        bool outOfWater = m_inWater < transform.position.y - m_height;
        body.useGravity = outOfWater;
        if (!outOfWater)
            body.linearVelocity = Vector3.zero;
    }
}

public class RandomFlyingBird : MonoBehaviour
{
    public static List<RandomFlyingBird> Instances { get; } = new List<RandomFlyingBird>();

    public float m_speed = 4f;
    public GameObject m_flyingModel;
    public GameObject m_landedModel;
    public bool m_singleModel;

    private ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        Instances.Add(this);
    }

    private void OnDestroy() => Instances.Remove(this);

    private void FixedUpdate() => CustomFixedUpdate(Time.fixedDeltaTime);

    // Idle: it hovers where it is, showing the model its ZDO's landed flag asks for.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CustomFixedUpdate(float dt)
    {
        bool landed = m_nview && m_nview.IsValid() && m_nview.GetZDO().GetBool(ZDOVars.s_landed, false);
        if (m_singleModel)
        {
            GetComponentInChildren<ZSyncAnimation>()?.SetBool("flying", !landed);
            return;
        }
        if (m_landedModel)
            m_landedModel.SetActive(landed);
        if (m_flyingModel)
            m_flyingModel.SetActive(!landed);
    }
}
