using System.Collections.Generic;
using Tellatia.UI;
using Nebula;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UIElements;

namespace Tellatia
{
    // The job board screen: the offer list, the crew's accepted contracts with delivery
    // state, the pad stock, a status line. Its own menu layer, opened by the job board
    // interaction arriving for the local pawn, closed on Escape, the map key, a close
    // press, walking off board reach, or losing the pawn.
    [RequireComponent(typeof(UIDocument))]
    public sealed class JobBoardScreen : MonoBehaviour, IJobBoardModel
    {
        public const float ListingRefreshSeconds = 1f;

        // Client backstop only: a lost result should not leave Accept and Deliver dead
        // for the rest of the session. The server's busy bands stay authoritative.
        public const float BusyTimeoutSeconds = 6f;

        NebulaClient _client;

        VisualElement _root;
        VisualElement _panel;
        CapsButton _close;
        ToastStack _toasts;

        JobBoardView _view;

        bool _open;
        JobBoard _board;
        PlayerController _pawn;
        float _nextListingRequest;
        float _busyUntil;
        /// <summary>
        /// -1 matches no real frame, so the latch is inactive before the first open.
        /// </summary>
        int _openedFrame = -1;

        // The last listing for the offered board. A listing for any other id is
        // somebody else's board and gets dropped.
        JobBoardListing _listing;

        public bool IsOpen => _open;
        public JobBoard Board => _board;

        void Awake()
        {
            // Headless never draws, and a bot client never renders.
            if (!NebulaRuntime.IsClient || CommandLine.Has("nebula-bot"))
            {
                GetComponent<UIDocument>().enabled = false;
                enabled = false;
            }
        }

        void OnEnable()
        {
            InputGlyphs.Changed += UpdateHints;
            PlayerController.JobBoardOpened += OnJobBoardOpened;
            PlayerController.JobBoardListingReceived += OnListing;
            PlayerController.ContractResultReceived += OnResult;
        }

        void OnDisable()
        {
            InputGlyphs.Changed -= UpdateHints;
            PlayerController.JobBoardOpened -= OnJobBoardOpened;
            PlayerController.JobBoardListingReceived -= OnListing;
            PlayerController.ContractResultReceived -= OnResult;
            // A disabled screen must give up the menu slot, or no other menu could open.
            if (_open) GameMenu.Close(this);
            _open = false;
        }

        bool Bind()
        {
            // The root may be missing before the document builds. Bind then returns false and is
            // retried on the next Update or Open.
            // The same tree is already bound, and its handlers are still registered.
            if (_root != null && _root == GetComponent<UIDocument>().rootVisualElement?.Q("jobboard")) return true;
            _root = GetComponent<UIDocument>().rootVisualElement?.Q("jobboard");
            if (_root == null) return false;

            _panel = _root.Q("jobboard-panel");
            _close = _root.Q<CapsButton>("jobboard-close");
            _toasts = _root.Q<ToastStack>("jobboard-toasts");

            _view = new JobBoardView(_root, _toasts, this);

            _close.clicked += Close;

            UpdateHints();

            // Start closed. A rebuilt panel loses whatever state it had, so any
            // menu slot this screen held is released.
            _root.AddToClassList("hv-motion-hidden");
            // Release the slot only if this screen held one, so GameMenu does not stay blocked by
            // a panel that was rebuilt.
            if (_open) GameMenu.Close(this);
            _open = false;

            return true;
        }

        PlayerController LocalPawn()
        {
            NetworkIdentity local = _client != null ? _client.LocalPlayer : null;
            return local != null ? local.GetComponent<PlayerController>() : null;
        }

        // Only the local owner's pawn opens the board.
        void OnJobBoardOpened(PlayerController pawn, JobBoard board)
        {
            if (pawn == null || !pawn.IsOwner || board == null) return;
            Open(pawn, board);
        }

        public void Open(PlayerController pawn, JobBoard board)
        {
            if (pawn == null || board == null) return;

            // Bind on demand: the screen can be opened before any Update has run.
            if (_root == null || _root.panel == null)
            {
                if (!Bind()) return;
            }

            // Checked before TryOpen, so a second open request while open never claims the menu
            // slot twice.
            if (_open) return;

            // Claim the one menu slot before changing anything. The frame
            // latch keeps the press that opened this layer from closing it
            // again the same frame.
            if (!GameMenu.TryOpen(this)) return;

            _open = true;
            _openedFrame = Time.frameCount;
            _pawn = pawn;
            _board = board;
            // A fresh open starts with unknown offers, no busy window and an immediate listing
            // request. Nothing from the previous board carries over.
            _listing = null;
            _busyUntil = 0f;
            _nextListingRequest = 0f;
            _view.ResetSelection();
            _view.Invalidate();
            _view.Update();

            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;

            UIMotion.Show(_root, MotionEnter.Fade);
            UIMotion.Show(_panel, MotionEnter.Scale);
            // Clears leftover focus so navigation input does not go to a stale element.
            _root.panel?.focusController?.focusedElement?.Blur();

            NebulaLog.Info($"[contracts] opened '{board.BoardId}'");
        }

        public void Close()
        {
            if (!_open) return;

            _open = false;
            GameMenu.Close(this);
            _root.panel?.focusController?.focusedElement?.Blur();

            UIMotion.Hide(_panel);
            UIMotion.Hide(_root, null, MotionExit.Fade);

            // Relock only when gameplay owns the cursor. Autopilot, the console or the join screen
            // keep it free.
            PlayerController pawn = LocalPawn();
            if (pawn != null && !pawn.Autopilot && !DevConsole.IsOpen && !JoinScreen.IsVisible)
            {
                Cursor.lockState = CursorLockMode.Locked;
            }

            _board = null;
            _pawn = null;
            _listing = null;
        }

        void Update()
        {
            if (_root == null || _root.panel == null)
            {
                if (!Bind()) return;
            }

            if (_client == null)
            {
                _client = NebulaBootstrap.Instance != null ? NebulaBootstrap.Instance.Client : null;
            }

            if (!_open) return;

            InputGlyphs.Poll();

            PlayerController pawn = LocalPawn();
            // Losing the pawn, a pawn swap, incapacitation, an overlay opening or walking out of
            // reach all close the board. Checking this before the input handling means the screen
            // never acts for a stale pawn.
            if (pawn == null || pawn != _pawn || pawn.IsIncapacitated
                || _board == null || JoinScreen.IsVisible || DevConsole.IsOpen
                || !_board.InReach(pawn))
            {
                Close();
                return;
            }

            // Keep the cursor free while the board is open.
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;

            // Refresh the listing once a second while the board is open.
            if (Time.unscaledTime >= _nextListingRequest)
            {
                // Unscaled time keeps the refresh going when time scale is zero. Each request
                // schedules the next one second out, so at most one request goes out per second,
                // plus any early one a result triggers.
                _nextListingRequest = Time.unscaledTime + ListingRefreshSeconds;
                pawn.RequestJobBoard(_board.BoardId);
            }

            _view.Update();

            // Frame latch: the press that opened the board on this frame must not also close it.
            if (!GameControls.Ready || Time.frameCount == _openedFrame) return;

            if (GameControls.MenuToggle.WasPressedThisFrame())
            {
                Close();
            }
            else if (GameControls.MenuMap.WasPressedThisFrame())
            {
                Close();
            }
            else if (GameControls.MenuBack.WasPressedThisFrame())
            {
                Close();
            }
        }

        void OnListing(PlayerController pawn, JobBoardListing listing)
        {
            // The listing is kept only for the open board and the same pawn. Late replies for a
            // closed or different board are dropped.
            if (!_open || pawn != _pawn || listing == null || _board == null
                || listing.BoardId != _board.BoardId) return;
            _listing = listing;
        }

        void OnResult(PlayerController pawn, ContractResult result)
        {
            // Not filtered by board or by whether the screen is open, so any owner result clears
            // the busy window, even one arriving after a close.
            if (pawn == null || !pawn.IsOwner) return;

            // A result ends the busy window at once. The six-second timeout only matters when no
            // result comes back.
            _busyUntil = 0f;

            // Ask for a fresh listing right away after any result.
            _nextListingRequest = 0f;

            if (_open) _view.ShowResult(result);
        }

        void UpdateHints()
        {
            if (_close == null) return;
            bool pad = InputGlyphs.UsingGamepad;
            _close.hint = pad ? Glyph(GameControls.MenuBack, true, "B")
                              : Glyph(GameControls.MenuMap, false, "Esc");
        }

        static string Glyph(InputAction action, bool pad, string fallback)
        {
            string label = action != null ? InputGlyphs.For(action, pad) : "";
            // An empty label from InputGlyphs falls back to the fixed text.
            return label.Length > 0 ? label : fallback;
        }

        /// <summary>
        /// A shared empty list returned whenever there is no data. Callers must not modify it.
        /// </summary>
        static readonly List<ContractInfo> None = new();

        public long? Credits
        {
            get
            {
                PlayerWallet wallet = _pawn != null ? _pawn.Wallet : null;
                return wallet != null && wallet.Known ? wallet.Credits : null;
            }
        }

        public IReadOnlyList<ContractInfo> Offers => _listing == null ? None : _listing.Offers;
        public bool OffersKnown => _listing != null;

        public IReadOnlyList<ContractInfo> Active
        {
            get
            {
                PlayerContracts contracts = _pawn != null ? _pawn.Contracts : null;
                return contracts != null && contracts.Active != null ? contracts.Active : None;
            }
        }

        public bool InCrew => _pawn != null && _pawn.InCrew;

        /// <summary>
        /// Never below 1. A crew whose member list is null or empty counts as one.
        /// </summary>
        public int CrewSize => InCrew ? Mathf.Max(1, _pawn.CrewMembers?.Count ?? 1) : 1;

        public int MaxActive => ContractCatalog.Default.MaxActive;

        public int OnPad(string itemId) => _listing == null ? 0 : _listing.OnPad(itemId);

        public bool Busy => Time.unscaledTime < _busyUntil;

        public void Accept(ulong offerId)
        {
            if (_pawn == null || _board == null || Busy) return;
            // Example: an accept at t=10 blocks Accept, Deliver and Abandon until t=16, unless a
            // result arrives first.
            _busyUntil = Time.unscaledTime + BusyTimeoutSeconds;
            _pawn.RequestContractAccept(_board.BoardId, offerId);
        }

        public void Deliver(ulong contractId)
        {
            if (_pawn == null || _board == null || Busy) return;
            _busyUntil = Time.unscaledTime + BusyTimeoutSeconds;
            _pawn.RequestContractDelivery(_board.BoardId, contractId);
        }

        public void Abandon(ulong contractId)
        {
            // Abandon carries no board id, so it works even after the board reference has been
            // cleared.
            if (_pawn == null || Busy) return;
            _busyUntil = Time.unscaledTime + BusyTimeoutSeconds;
            _pawn.RequestContractAbandon(contractId);
        }
    }
}
