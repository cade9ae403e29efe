/*
 * Shows a local copy of the Munin raven on a mailbox's perch while mail waits for the local
 * player. Every enabled terminal registers in a shared set. Each one polls plugin.MailPresence
 * twice a second, and only the nearest terminal within 25 m creates a bird. The static _active
 * names the terminal whose bird is shown, and other terminals defer to it while it stays in range.
 * Any non-zero _departure hands control to UpdateDeparture, which waits for the landed animation
 * state, fires "flyaway" and destroys the bird once it is away or a timeout passes. Dispatch is
 * the outside entry: it tells MailPresence the mail was sent and makes the bird arrive and then
 * leave with it.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace BeltaRa
{
    // Mailbox piece: shows Munin on its perch while mail is waiting for the local player.
    public sealed class MailboxTerminal : MonoBehaviour, Hoverable, Interactable
    {
        /// <summary>
        /// Seconds allowed for each departure phase before the bird is removed anyway. Also used as
        /// the retry interval for the raven lookup in CreateBird.
        /// </summary>
        private const float FlightTimeout = 10f;
        /// <summary>
        /// Seconds the bird stays perched after a pickup arrival before it flies away.
        /// </summary>
        private const float PickupPause = 0.6f;

        /// <summary>
        /// Filled in OnEnable and emptied in OnDisable; Nearest scans it.
        /// </summary>
        private static readonly HashSet<MailboxTerminal> Terminals = new HashSet<MailboxTerminal>();
        /// <summary>
        /// Set once the warning about the missing visual has been logged, so it is logged only
        /// once.
        /// </summary>
        private static bool _missingBird;
        /// <summary>
        /// Unscaled time before which no new Resources search is made.
        /// </summary>
        private static float _nextBirdLookup;
        /// <summary>
        /// Cached raven visual that every terminal clones; found once and shared.
        /// </summary>
        private static GameObject _birdSource;
        /// <summary>
        /// Terminal that currently owns the visible bird; only that terminal's RemoveBird clears
        /// it.
        /// </summary>
        private static MailboxTerminal _active;

        /// <summary>
        /// Holder object for the cloned visual; null while no bird is shown.
        /// </summary>
        private GameObject _bird;
        /// <summary>
        /// Throttles the presence check in Update to once every 0.5 s.
        /// </summary>
        private float _nextCheck;
        /// <summary>
        /// Zero means no departure is scheduled; otherwise it is the Time.time deadline for the
        /// current departure phase.
        /// </summary>
        private float _departure;
        /// <summary>
        /// Becomes true once "flyaway" has fired; from then on UpdateDeparture only waits for the
        /// "away" state.
        /// </summary>
        private bool _departureTriggered;
        /// <summary>
        /// Set when Dispatch created the bird, so the bird pauses for PickupPause after landing.
        /// </summary>
        private bool _pickupArrival;
        /// <summary>
        /// Zero until the bird is first seen landed on a pickup; then it holds the time the pause
        /// ends.
        /// </summary>
        private float _pickupLanded;
        private Animator _animator;
        private ZNetView _view;

        public string GetHoverName()
        {
            return "Munin Mailbox";
        }

        public float GetHoverOffset()
        {
            return 0f;
        }

        public string GetHoverText()
        {
            return GetHoverName() + "\n[<color=yellow><b>E</b></color>] to interact";
        }

        /// <summary>
        /// Held presses are ignored, and so is any character other than the local player.
        /// </summary>
        public bool Interact(Humanoid character, bool hold, bool alt)
        {
            if (hold || !(character is Player) || character != Player.m_localPlayer)
            {
                return false;
            }
            Plugin.OpenMailbox(transform);
            return true;
        }

        public bool UseItem(Humanoid character, ItemDrop.ItemData item)
        {
            return false;
        }

        private void Awake()
        {
            _view = GetComponent<ZNetView>();
        }

        private void OnEnable()
        {
            Terminals.Add(this);
        }

        // True when the player stands within 25 metres of a valid, active mailbox.
        private bool Nearby(Player player)
        {
            if (player != null && isActiveAndEnabled && _view != null && _view.IsValid())
            {
                // 625 is 25 squared, so this is a 25 m radius without a square root.
                return (player.transform.position - transform.position).sqrMagnitude <= 625f;
            }
            return false;
        }

        // Closest mailbox within range of the player, or null.
        private static MailboxTerminal Nearest(Player player)
        {
            if (player == null)
            {
                return null;
            }
            // Squared distances are compared directly. On a tie, the terminal met first in the
            // set's enumeration wins.
            MailboxTerminal nearest = null;
            float best = float.PositiveInfinity;
            Vector3 position = player.transform.position;
            foreach (MailboxTerminal terminal in Terminals)
            {
                if (terminal == null || !terminal.Nearby(player))
                {
                    continue;
                }
                float distance = (terminal.transform.position - position).sqrMagnitude;
                if (distance < best)
                {
                    nearest = terminal;
                    best = distance;
                }
            }
            return nearest;
        }

        // Sends the mail and lets Munin pick it up from the nearest mailbox.
        internal static void Dispatch()
        {
            Plugin plugin = Plugin.Instance;
            if (plugin == null)
            {
                return;
            }
            plugin.MailPresence.Dispatch();
            Player player = Player.m_localPlayer;
            // If the player has left the owning terminal's range, its bird is dropped so the
            // nearest terminal can take over.
            if (_active != null && !_active.Nearby(player))
            {
                _active.RemoveBird();
            }
            MailboxTerminal terminal = _active != null ? _active : Nearest(player);
            if (terminal == null)
            {
                return;
            }
            // With no bird present, one flies in to collect the mail, and the pickup flag makes it
            // pause after landing.
            if (terminal._bird == null)
            {
                if (!terminal.CreateBird(true))
                {
                    return;
                }
                terminal._pickupArrival = true;
            }
            // An already scheduled departure is left unchanged, so repeated dispatches do not push
            // the deadline back.
            if (terminal._departure == 0f)
            {
                terminal._departure = Time.time + FlightTimeout;
            }
        }

        private void Update()
        {
            Player player = Player.m_localPlayer;
            Plugin plugin = Plugin.Instance;
            // Out of range, or no plugin: the bird is removed every frame. This is cheap when
            // there is no bird.
            if (plugin == null || !Nearby(player))
            {
                RemoveBird();
                return;
            }
            // A departure in progress is advanced every frame, bypassing the 0.5 s throttle below.
            if (_departure > 0f)
            {
                UpdateDeparture();
                return;
            }
            if (Time.time < _nextCheck)
            {
                return;
            }
            _nextCheck = Time.time + 0.5f;
            MailPresence presence = plugin.MailPresence;
            // With nothing to show, an existing bird is given a departure deadline rather than
            // removed at once.
            if (!presence.ShouldShow)
            {
                if (_bird != null && _departure == 0f)
                {
                    _departure = Time.time + FlightTimeout;
                }
                return;
            }
            // Another terminal owns the bird. Defer while it is still in range; otherwise take its
            // bird away so this one can show.
            if (_active != null && _active != this)
            {
                if (_active.Nearby(player))
                {
                    return;
                }
                _active.RemoveBird();
            }
            if (_bird != null)
            {
                // The bird is already here, so a pending arrival only needs to be marked as seen.
                if (presence.ArrivalPending)
                {
                    presence.MarkShown();
                }
                return;
            }
            // Of all terminals in range, only the nearest creates a bird.
            if (Nearest(player) != this)
            {
                return;
            }
            // A pending arrival uses the fly-in animation and is marked shown only if creation
            // succeeded. With no arrival pending the bird teleports in and nothing is marked.
            bool arrival = presence.ArrivalPending;
            if (CreateBird(arrival) && arrival)
            {
                presence.MarkShown();
            }
        }

        // Plays the fly-away once Munin is visible and removes it when it is gone.
        private void UpdateDeparture()
        {
            // A missing bird or animator, or a passed deadline, ends the departure at once. So
            // does a stalled animation, after FlightTimeout seconds.
            if (_bird == null || _animator == null || Time.time >= _departure)
            {
                RemoveBird();
                return;
            }
            if (!_animator.isInitialized)
            {
                return;
            }
            AnimatorStateInfo state = _animator.GetCurrentAnimatorStateInfo(0);
            if (!_departureTriggered)
            {
                // Waits until the current state is tagged "visible" and no transition is running,
                // meaning the bird has settled on the perch.
                if (!state.IsTag("visible") || _animator.IsInTransition(0))
                {
                    return;
                }
                // Example: the bird is first seen landed at t=12.0, so _pickupLanded becomes 12.6
                // and "flyaway" cannot fire before then.
                if (_pickupArrival)
                {
                    if (_pickupLanded == 0f)
                    {
                        _pickupLanded = Time.time + PickupPause;
                    }
                    if (Time.time < _pickupLanded)
                    {
                        return;
                    }
                }
                _animator.SetTrigger("flyaway");
                _departureTriggered = true;
                // The fly-away phase gets a fresh FlightTimeout budget.
                _departure = Time.time + FlightTimeout;
                return;
            }
            // The bird is destroyed once the animator reaches a state tagged "away".
            if (state.IsTag("away") && !_animator.IsInTransition(0))
            {
                RemoveBird();
            }
        }

        // Copies the tutorial raven's visual onto the mailbox perch.
        private bool CreateBird(bool fly)
        {
            if (ZNetScene.instance == null)
            {
                return false;
            }
            // While no source is cached, the scene-wide search runs at most once every
            // FlightTimeout seconds of unscaled time. Its result is then kept in a static field.
            if (_birdSource == null && Time.unscaledTime >= _nextBirdLookup)
            {
                _nextBirdLookup = Time.unscaledTime + FlightTimeout;
                // Takes the first Munin raven visual that has both an Animator and a Renderer,
                // counting inactive children.
                _birdSource = Resources.FindObjectsOfTypeAll<Raven>()
                    .Where(raven => raven != null && raven.m_isMunin && raven.m_visual != null)
                    .Select(raven => raven.m_visual)
                    .FirstOrDefault(visual => visual.GetComponentInChildren<Animator>(true) != null && visual.GetComponentInChildren<Renderer>(true) != null);
                if (_birdSource == null && !_missingBird)
                {
                    _missingBird = true;
                    Plugin.Log.LogWarning("Munin visual not found in the tutorial raven hierarchy. Mail remains accessible.");
                }
            }
            GameObject source = _birdSource;
            if (source == null)
            {
                return false;
            }
            // The holder starts inactive, so the clone is inactive in the hierarchy. Its copied
            // behaviours are removed before their Awake or OnEnable can run.
            GameObject holder = new GameObject("LocalMailBird");
            holder.SetActive(false);
            holder.transform.SetParent(transform, false);
            holder.transform.localPosition = transform.Find("MuninPerch").localPosition;
            GameObject visual = Instantiate(source, holder.transform, false);
            visual.transform.localPosition = Vector3.zero;
            // DestroyImmediate removes the scripts before activation on the next lines. Colliders
            // and rigidbodies are removed too, leaving a purely visual copy.
            foreach (MonoBehaviour behaviour in visual.GetComponentsInChildren<MonoBehaviour>(true))
            {
                if (behaviour != null)
                {
                    DestroyImmediate(behaviour);
                }
            }
            foreach (Collider collider in visual.GetComponentsInChildren<Collider>(true))
            {
                DestroyImmediate(collider);
            }
            foreach (Rigidbody body in visual.GetComponentsInChildren<Rigidbody>(true))
            {
                DestroyImmediate(body);
            }
            visual.SetActive(true);
            holder.transform.localRotation = Quaternion.identity;
            holder.SetActive(true);
            _animator = visual.GetComponentInChildren<Animator>();
            // Without a usable, enabled animator the copy is discarded and creation reports
            // failure.
            if (_animator == null || !_animator.isActiveAndEnabled || _animator.runtimeAnimatorController == null)
            {
                Destroy(holder);
                _animator = null;
                return false;
            }
            // AlwaysAnimate keeps the state machine advancing while the bird is off-screen, so the
            // tag checks in UpdateDeparture still progress.
            _animator.cullingMode = AnimatorCullingMode.AlwaysAnimate;
            _animator.SetTrigger(fly ? "flyin" : "teleportin");
            _bird = holder;
            // Creating a bird claims ownership and clears any departure state left from before.
            _active = this;
            _departure = 0f;
            _departureTriggered = false;
            return true;
        }

        /// <summary>
        /// Resets every per-bird field to its idle value and gives up ownership if this terminal
        /// holds it.
        /// </summary>
        private void RemoveBird()
        {
            if (_bird != null)
            {
                Destroy(_bird);
            }
            _bird = null;
            _animator = null;
            _departure = 0f;
            _departureTriggered = false;
            _pickupArrival = false;
            _pickupLanded = 0f;
            if (_active == this)
            {
                _active = null;
            }
        }

        private void OnDisable()
        {
            Terminals.Remove(this);
            RemoveBird();
        }

        /// <summary>
        /// Repeating OnDisable here does no harm, because removal from the set and RemoveBird both
        /// tolerate already-cleared state.
        /// </summary>
        private void OnDestroy()
        {
            OnDisable();
        }
    }
}
