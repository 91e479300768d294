/*
 * Fans chat out across workers. Relay writes one line followed by the crew id and sends it
 * reliably ordered under BroadcastKind to its own worker and to each connected worker. OnBroadcast
 * reads both back in the same order, filters and re-sanitizes the line, and hands it to players
 * this worker has authority over. The handler is registered from Update once a worker exists,
 * because none may exist when the component starts, and it is unregistered in OnDestroy.
 */
using Nebula;
using UnityEngine;

namespace Tellatia
{
    /// <summary>
    /// Relays chat lines between worker servers and delivers them to the players this worker has
    /// authority over.
    ///
    /// A worker builds a <see cref="ChatLine"/> and calls <see cref="ChatService.Relay"/>, which sends the
    /// line with the sender's crew to this worker and every connected worker. On receipt, proximity and
    /// crew lines are delivered; crew lines only to players in that crew. Words and sender name are
    /// sanitized again on receipt.
    /// </summary>
    public sealed class ChatService : MonoBehaviour
    {
        /// <summary>
        /// The same kind number is used both to send and to register the handler, so both ends must
        /// agree on it.
        /// </summary>
        public const ushort BroadcastKind = 3120;

        private NebulaWorker _worker;

        private static NebulaWorker Worker =>
            NebulaBootstrap.Instance != null ? NebulaBootstrap.Instance.Worker : null;

        private void Update()
        {
            if (_worker != null)
            {
                // Once a worker is held, Update does nothing further, so the handler is registered
                // at most once per component.
                return;
            }
            _worker = Worker;
            if (_worker != null)
            {
                _worker.RegisterMessageHandler(BroadcastKind, OnBroadcast);
            }
        }

        private void OnDestroy()
        {
            if (_worker != null)
            {
                _worker.UnregisterMessageHandler(BroadcastKind);
            }
        }

        /// <summary>Sends a line to this worker and every connected worker; returns how many workers got it.</summary>
        public static int Relay(ChatLine line, string crewId)
        {
            NebulaWorker worker = Worker;
            if (worker == null || line == null)
            {
                return 0;
            }
            if (crewId == null)
            {
                crewId = "";
            }

            // The own worker is sent to as well, so local players get the line through the same
            // receive path. That send is included in the returned count.
            int sent = worker.SendToWorker(worker.WorkerId, BroadcastKind,
                w => { line.Serialize(w); w.WriteString(crewId); }, Delivery.ReliableOrdered) ? 1 : 0;
            foreach (string id in worker.ConnectedWorkerIds)
            {
                if (worker.SendToWorker(id, BroadcastKind, w => { line.Serialize(w); w.WriteString(crewId); },
                        Delivery.ReliableOrdered))
                {
                    sent++;
                }
            }
            return sent;
        }

        private static void OnBroadcast(string fromWorkerId, ushort fromWorkerIndex, NetworkReader reader)
        {
            ChatLine line = new ChatLine();
            line.Deserialize(reader);
            // The crew id is read after the line, matching the order Relay writes them.
            string crewId = reader.ReadString() ?? "";

            // Only global and crew lines are delivered here; a crew line needs a crew.
            if (line.Channel != ChatChannel.Global && line.Channel != ChatChannel.Crew)
            {
                return;
            }
            if (line.Channel == ChatChannel.Crew && crewId.Length == 0)
            {
                return;
            }

            // The words and the sender's name are scrubbed again here, whatever sanitized them at the sender.
            line.Text = ChatRules.Sanitize(line.Text);
            line.SenderName = ChatRules.SanitizeName(line.SenderName);
            if (line.Text.Length == 0)
            {
                return;
            }

            System.Collections.Generic.List<PlayerController> players = PlayerController.All;
            for (int i = players.Count - 1; i >= 0; i--)
            {
                PlayerController pc = players[i];
                // Only spawned players under this worker's authority receive the line; other
                // workers deliver to their own players from their copy.
                if (pc == null || !pc.IsSpawned || !pc.HasAuthority)
                {
                    continue;
                }
                // A crew line reaches only players whose CrewId equals the crew id sent with it.
                if (line.Channel == ChatChannel.Crew && pc.CrewId.Value != crewId)
                {
                    continue;
                }
                pc.DeliverChat(line);
            }
        }
    }
}
