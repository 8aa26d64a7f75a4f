/*
 * Harmony patches that, when hiding is switched on, rewrite the local player's network state right
 * after each owner sync. The height is replaced by the configured depth, velocity is zeroed, and
 * any sync-transform parent connection is dropped. The field accessors bind once, by name, to
 * private cache fields of ZSyncTransform. ResetCaches uses them to set those caches to values that
 * no real transform reports.
 */
using HarmonyLib;
using UnityEngine;

namespace MorphMod
{
    /// <summary>Patches on <see cref="ZSyncTransform"/>, with cached field accessors for its internals.</summary>
    [HarmonyPatch]
    internal static class SyncPatches
    {
        private static readonly AccessTools.FieldRef<ZSyncTransform, ZNetView> NView =
            AccessTools.FieldRefAccess<ZSyncTransform, ZNetView>("m_nview");

        private static readonly AccessTools.FieldRef<ZSyncTransform, Vector3> PositionCached =
            AccessTools.FieldRefAccess<ZSyncTransform, Vector3>("m_positionCached");

        private static readonly AccessTools.FieldRef<ZSyncTransform, Vector3> VelocityCached =
            AccessTools.FieldRefAccess<ZSyncTransform, Vector3>("m_velocityCached");

        private static readonly AccessTools.FieldRef<ZSyncTransform, ZDOID> ParentCached =
            AccessTools.FieldRefAccess<ZSyncTransform, ZDOID>("m_tempParentCached");

        private static readonly AccessTools.FieldRef<ZSyncTransform, Vector3> RelPosCached =
            AccessTools.FieldRefAccess<ZSyncTransform, Vector3>("m_tempRelativePosCached");

        private static readonly AccessTools.FieldRef<ZSyncTransform, Quaternion> RelRotCached =
            AccessTools.FieldRefAccess<ZSyncTransform, Quaternion>("m_tempRelativeRotCached");

        private static readonly AccessTools.FieldRef<ZSyncTransform, Vector3> RelVelCached =
            AccessTools.FieldRefAccess<ZSyncTransform, Vector3>("m_tempRelativeVelCached");

        /// <summary>
        /// Network "hiding": while enabled, the local player's position is synced with its height replaced by the
        /// configured hidden depth, so other clients don't see the avatar where it really is.
        /// Runs after the vanilla sync so the hidden position / zero velocity / cleared parent actually reach the ZDO.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(ZSyncTransform), "OwnerSync")]
        private static void OwnerSyncPostfix(ZSyncTransform __instance)
        {
            // The setting is read on every sync, so toggling it takes effect on the next sync.
            if (!MorphModPlugin.HidePlayerOnNetwork) return;
            Player local = Player.m_localPlayer;
            // Every ZSyncTransform runs this postfix, so this check limits it to the local
            // player's own object.
            if (!local || __instance.gameObject != local.gameObject) return;
            ApplyHidden(__instance);
        }

        internal static void ApplyHidden(ZSyncTransform sync)
        {
            ZNetView nview = NView(sync);
            if (!nview || !nview.IsValid()) return;
            ZDO zdo = nview.GetZDO();
            // Only the ZDO's owner writes its values.
            if (!zdo.IsOwner()) return;

            Vector3 actual = sync.transform.position;
            // Only the height changes; x and z keep the real position.
            Vector3 hidden = new Vector3(actual.x, MorphModPlugin.HiddenDepth.Value, actual.z);
            // Writes only when the value differs, so repeated syncs don't rewrite the same
            // position.
            if (zdo.GetPosition() != hidden) zdo.SetPosition(hidden);
            // Zero velocity so the velocity extrapolation doesn't drag the hidden position around.
            if (zdo.GetVec3(ZDOVars.s_velHash, Vector3.zero) != Vector3.zero) zdo.Set(ZDOVars.s_velHash, Vector3.zero);
            // A parent (e.g. a ship) lives in a connection rather than the position, so break it too,
            // otherwise the avatar would keep the parent's offset.
            if (!zdo.GetConnectionZDOID(ZDOExtraData.ConnectionType.SyncTransform).IsNone())
            {
                zdo.UpdateConnection(ZDOExtraData.ConnectionType.SyncTransform, ZDOID.None);
                // The attach-joint string is cleared together with the connection.
                zdo.Set(ZDOVars.s_attachJointHash, "");
            }
        }

        internal static void ResetCaches(ZSyncTransform sync)
        {
            // Negative infinity, None and an all-zero quaternion never equal a real transform, so
            // any comparison with these caches reports a difference.
            PositionCached(sync) = Vector3.negativeInfinity;
            VelocityCached(sync) = Vector3.negativeInfinity;
            ParentCached(sync) = ZDOID.None;
            RelPosCached(sync) = Vector3.negativeInfinity;
            RelRotCached(sync) = new Quaternion(0f, 0f, 0f, 0f);
            RelVelCached(sync) = Vector3.negativeInfinity;
        }
    }
}
