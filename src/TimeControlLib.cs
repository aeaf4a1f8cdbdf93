/*
 * Sets Unity's global time scale for slow-motion or speed-up effects. A static facade forwards
 * every call to one persistent runner component, which is created when the plugin wakes. Calls
 * only record a target scale and an optional end time. The runner's per-frame Update applies that
 * target to Time.timeScale and fixedDeltaTime, scales player movement by the inverse while slowed,
 * and raises ScaleChanged. In a Photon room the master client publishes the target as a room
 * property, and other clients poll that property and adopt it.
 */
using System;
using BepInEx;
using BepInEx.Logging;
using Photon.Pun;
using UnityEngine;

namespace brametia.TimeControl
{
    /// <summary>
    /// 时间控制库。统一设置全局 Time.timeScale（缓慢/加速），
    /// 可选在联机房间内由房主同步给其他玩家。
    /// </summary>
    public static class TimeControl
    {
        /// <summary>是否正在进行时间操作（缓慢 t&lt;1 / 加速 t&gt;1）。</summary>
        public static bool IsActive
        {
            // False until Ensure has created the runner.
            get { return Runner.Instance != null && Runner.Instance.Active; }
        }

        /// <summary>当前生效的时间倍率（1 为正常）。</summary>
        public static float CurrentScale
        {
            get { return Runner.Instance != null ? Runner.Instance.Scale : 1f; }
        }

        /// <summary>时间倍率变化事件（参数为当前倍率）。</summary>
        public static event Action<float> ScaleChanged;

        /// <summary>缓慢：0 &lt; scale &lt; 1。</summary>
        public static void Slow(float scale, float duration = 0f, bool broadcast = true)
        {
            // For example, Slow(2) becomes 0.95 and Slow(0) becomes 0.05, so this never yields
            // normal speed.
            Apply(Mathf.Clamp(scale, 0.05f, 0.95f), duration, broadcast);
        }

        /// <summary>加速：scale &gt; 1。</summary>
        public static void Fast(float scale, float duration = 0f, bool broadcast = true)
        {
            // For example, Fast(10) becomes 4 and Fast(1) becomes 1.05.
            Apply(Mathf.Clamp(scale, 1.05f, 4f), duration, broadcast);
        }

        /// <summary>统一入口。0.05 ≤ scale ≤ 4（0.05–0.95 慢，1.05–4 快）；
        /// duration&gt;0 时 duration 秒后自动恢复；broadcast 为 true 时通过房主同步给其他玩家。</summary>
        public static void Apply(float scale, float duration = 0f, bool broadcast = true)
        {
            if (Runner.Instance == null)
            {
                Debug.LogWarning("[TimeControl] 运行器未初始化");
                return;
            }
            // ApplyInternal clamps again to 0.05–4, so Apply(1) ends any effect.
            Runner.Instance.ApplyInternal(scale, duration, broadcast);
        }

        /// <summary>恢复正常（1）。</summary>
        public static void Restore(bool broadcast = true)
        {
            if (Runner.Instance == null) return;
            Runner.Instance.ApplyInternal(1f, 0f, broadcast);
        }

        internal static void Raise(float scale)
        {
            // Subscriber exceptions are swallowed so the runner's Update keeps going; this fires
            // every frame, not only when the scale changes.
            try { if (ScaleChanged != null) ScaleChanged(scale); } catch { }
        }
    }

    internal sealed class Runner : MonoBehaviour
    {
        /// <summary>
        /// Shared by Publish, which writes this key, and the client poll in Update, which reads it.
        /// </summary>
        internal const string RoomPropKey = "brametia.TimeControl.Scale";
        internal static Runner Instance;
        internal static ManualLogSource Log;

        internal float Scale = 1f;
        internal bool Active;

        /// <summary>
        /// Replaced in Ensure with the game's fixed step before any scaling, so scaled steps and
        /// OnDestroy use the original value.
        /// </summary>
        private float _defaultFixedDelta = 0.02f;
        private float _target = 1f;
        private float _endAt;
        private bool _hasEnd;
        private float _nextSync;

        private bool _master;

        // 缓慢时按倍率补偿玩家控制器的移动速度
        private float _savedMoveSpeed = -1f, _savedSprint = -1f, _savedCrouch = -1f;

        /// <summary>
        /// Repeat calls return the existing runner. Its own GameObject survives scene loads, so
        /// effects and polling continue across levels.
        /// </summary>
        internal static Runner Ensure(GameObject host, ManualLogSource log)
        {
            if (Instance != null) return Instance;
            Log = log;
            var go = new GameObject("brametia.TimeControlRunner");
            DontDestroyOnLoad(go);
            Instance = go.AddComponent<Runner>();
            Instance._defaultFixedDelta = Time.fixedDeltaTime;
            return Instance;
        }

        internal void ApplyInternal(float scale, float duration, bool broadcast)
        {
            _target = Mathf.Clamp(scale, 0.05f, 4f);
            // A duration of 0, or one this small, means the effect lasts until changed.
            _hasEnd = duration > 0.001f;
            // Uses unscaled time so the timer counts real seconds: Slow(0.5, 3) ends after 3 real
            // seconds, not 6.
            _endAt = Time.unscaledTime + duration;
            Active = Mathf.Abs(_target - 1f) > 0.0001f;
            // Setting scale 1 cancels any pending automatic end.
            if (!Active) { _hasEnd = false; }
            // Publish does nothing unless this client is master in a room.
            if (broadcast) Publish(_target);
            if (Log != null) Log.LogInfo("[TimeControl] 倍率 -> " + _target.ToString("F2") + (duration > 0 ? "（" + duration + "s）" : ""));
        }

        private void Update()
        {
            try
            {
                // 临时效果到时自动恢复（优先）
                if (_hasEnd && Active && Time.unscaledTime >= _endAt)
                {
                    // Broadcasts so that clients polling the room property revert too.
                    ApplyInternal(1f, 0f, true);
                    _hasEnd = false;
                }

                // 客机：从房间属性同步房主设定的倍率
                if (PhotonNetwork.InRoom && !PhotonNetwork.IsMasterClient && Time.unscaledTime >= _nextSync)
                {
                    // Limits the room-property read to twice per real second.
                    _nextSync = Time.unscaledTime + 0.5f;
                    try
                    {
                        var props = (PhotonNetwork.CurrentRoom != null) ? PhotonNetwork.CurrentRoom.CustomProperties : null;
                        // A missing or non-float value means normal speed, so a client's own Apply
                        // is overridden at its next poll.
                        if (props != null && props.ContainsKey(RoomPropKey) && props[RoomPropKey] is float) { _target = (float)props[RoomPropKey]; }
                        else _target = 1f;
                        Active = Mathf.Abs(_target - 1f) > 0.0001f;
                    }
                    catch { }
                }

                // Only while an effect runs or ends; else the game's own scale stands.
                if (Active || Scale != _target)
                {
                    Time.timeScale = _target;
                    // Shrinks the physics step with the scale, e.g. 0.02 × 0.5 = 0.01, keeping
                    // physics steps per real second constant.
                    Time.fixedDeltaTime = _defaultFixedDelta * _target;
                }
                var pc = PlayerController.instance;
                if (pc != null)
                {
                    // Inverse factor: a target of 0.25 gives m = 4, so the player still covers
                    // ground at normal real-time speed.
                    float m = 1f / Mathf.Max(_target, 0.05f);
                    if (_target < 0.999f)
                    {
                        // The original speeds are captured once, on the first slowed frame, so
                        // later frames multiply from them rather than compounding.
                        if (_savedMoveSpeed < 0f) { _savedMoveSpeed = pc.MoveSpeed; _savedSprint = pc.SprintSpeed; _savedCrouch = pc.CrouchSpeed; }
                        pc.MoveSpeed = _savedMoveSpeed * m;
                        pc.SprintSpeed = _savedSprint * m;
                        pc.CrouchSpeed = _savedCrouch * m;
                    }
                    else if (_savedMoveSpeed >= 0f)
                    {
                        // At normal or faster speed the saved values are restored once; speed-up
                        // never scales movement.
                        pc.MoveSpeed = _savedMoveSpeed; pc.SprintSpeed = _savedSprint; pc.CrouchSpeed = _savedCrouch;
                        _savedMoveSpeed = -1f;
                    }
                }
                // Recorded after applying, so a change in _target is detected the next time Scale
                // differs from it.
                Scale = _target;
                TimeControl.Raise(_target);
            }
            catch { }
        }

        private void Publish(float scale)
        {
            try
            {
                if (!PhotonNetwork.InRoom || PhotonNetwork.CurrentRoom == null) return;
                if (!PhotonNetwork.IsMasterClient) return; // 由房主统一设定
                ExitGames.Client.Photon.Hashtable props = new ExitGames.Client.Photon.Hashtable();
                props.Add(RoomPropKey, scale);
                PhotonNetwork.CurrentRoom.SetCustomProperties(props);
            }
            catch { }
        }

        private void OnDestroy()
        {
            // Returns the game to normal speed and its original physics step when the runner is
            // destroyed.
            try { Time.timeScale = 1f; Time.fixedDeltaTime = _defaultFixedDelta; } catch { }
        }
    }

    [BepInPlugin("brametia.TimeControlLib", "TimeControlLib", "0.1.0")]
    public class Plugin : BaseUnityPlugin
    {
        private void Awake()
        {
            Runner.Ensure(gameObject, Logger);
            Logger.LogInfo("TimeControlLib 0.1.0 已加载（Copyright (c) 2026 brametia. All rights reserved.）");
        }
    }
}
