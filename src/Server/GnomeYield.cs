using System.Collections.Generic;
using Gnomes.Net;
using Gnomes.World;
using Mirror;
using UnityEngine;

namespace Gnomes.Server
{
    /// <summary>
    /// Gnomes ocupam espaco fisico: o jogador nao atravessa um corpo visivel. O servidor resolve isso
    /// no LateUpdate, depois do Mover e de qualquer teleporte do mesmo quadro: o gnomo que acabou
    /// ficando em cima de um jogador sai para o lado, a ate 4 m/s. Sem isso, a animacao de caminhada
    /// anda no lugar enquanto o corpo ocupa a cabeca do jogador, e o jogador nao consegue passar.
    /// </summary>
    internal class GnomeYield : MonoBehaviour
    {
        /// <summary>
        /// Players farther than this horizontally never push. The push weight falls linearly from 1
        /// at the center to 0 at this radius.
        /// </summary>
        private const float StartRadius = 1.1f;
        private const float MaxSpeed = 4f;
        private const float BodyRadius = 0.13f;   // capsula do gnomo

        private readonly Dictionary<uint, (Vector3 pos, float time)> _lastPlayerPos = new Dictionary<uint, (Vector3, float)>();
        private readonly List<uint> _stale = new List<uint>();
        private GnomeWorker _worker;
        private float _nextCleanup;

        private void LateUpdate()
        {
            if (!NetworkServer.active)
                return;
            if (_worker == null)
            {
                _worker = GetComponent<GnomeWorker>();
                if (_worker == null)
                    return;
            }
            // The gnome does not yield while locked, idle, knocked out, blowing the horn or
            // hopping.
            if (!_worker.Unlocked || _worker.State == GnomeState.Idle ||
                _worker.State == GnomeState.KnockedOut || _worker.State == GnomeState.BlowingHorn ||
                _worker.Mover == null || _worker.Mover.Hopping)
                return;
            float dt = Time.deltaTime;
            // Frames with no elapsed time move nothing.
            if (dt <= 0f)
                return;

            Vector3 pos = transform.position;
            Vector3 push = Vector3.zero;
            foreach (var player in FirstPersonController.LocalPlayers)
            {
                if (player == null || player.netId == 0)
                    continue;
                Vector3 playerPos = player.transform.position;
                Vector3 velocity = PlayerVelocity(player.netId, playerPos);
                Vector3 away = pos - playerPos;
                float dy = away.y;
                away.y = 0f;
                float dist = away.magnitude;
                // dy is the gnome's height minus the player's, so only players up to 1.8 m above
                // or 1.2 m below the gnome count.
                if (dist > StartRadius || dy < -1.8f || dy > 1.2f)
                    continue;
                // Within 5 cm the direction is unreliable, so side starts as zero.
                Vector3 side = dist > 0.05f ? away / dist : Vector3.zero;
                velocity.y = 0f;
                // Above 0.5 m/s (0.25 squared), the push follows the player's heading instead of
                // pointing straight away from the player.
                if (velocity.sqrMagnitude > 0.25f)
                {
                    // So empurra para o lado quando o jogador esta se aproximando ou de lado, nunca
                    // quando esta se afastando: senao os dois giram juntos ao redor do gnomo.
                    Vector3 heading = velocity.normalized;
                    Vector3 perp = new Vector3(heading.z, 0f, -heading.x);
                    if (Vector3.Dot(away, heading) > -0.3f)
                    {
                        float sideSign = Vector3.Dot(away, perp) >= 0f ? 1f : -1f;
                        // The push is mostly sideways, toward the side the gnome is already on,
                        // with a little forward so it clears the path.
                        side = (perp * sideSign * 0.85f + heading * 0.15f).normalized;
                    }
                }
                else if (side == Vector3.zero)
                {
                    side = transform.right;   // parado em cima do gnomo: lado arbitrario, nao o norte
                }
                // A player 0.55 m away adds a weight of 0.5.
                push += side * (1f - dist / StartRadius);
            }
            if (Time.time >= _nextCleanup)
                CleanupPlayers();
            if (push.sqrMagnitude < 0.0001f)
                return;
            // A total weight of 0.5 gives strength 0.75, which is 3 m/s. Weights from about 0.67
            // up reach the full 4 m/s.
            float strength = Mathf.Clamp01(push.magnitude * 1.5f);
            Vector3 dir = push.normalized;
            float step = MaxSpeed * strength * dt;
            if (TryMove(pos, dir, step))
                return;
            Vector3 lateral = new Vector3(dir.z, 0f, -dir.x);   // parede na frente: desvia para o lado
            if (!TryMove(pos, lateral, step))
                TryMove(pos, -lateral, step);
        }

        /// <summary>Velocidade do jogador derivada entre dois quadros (nao depende do servidor calcular).</summary>
        private Vector3 PlayerVelocity(uint id, Vector3 pos)
        {
            float now = Time.time;
            Vector3 velocity = Vector3.zero;
            if (_lastPlayerPos.TryGetValue(id, out var last))
            {
                float dt = now - last.time;
                // A gap of 0.5 s or more, or a second sample in the same frame, gives zero
                // velocity.
                if (dt > 0.0001f && dt < 0.5f)
                    velocity = (pos - last.pos) / dt;
            }
            _lastPlayerPos[id] = (pos, now);
            return velocity;
        }

        /// <summary>Jogadores que sairam do jogo nao deixam entrada parada para sempre no dicionario.</summary>
        private void CleanupPlayers()
        {
            // Runs every 10 s and drops players unseen for over 5 s. Keys are collected first
            // because the dictionary can't change while it is being enumerated.
            _nextCleanup = Time.time + 10f;
            _stale.Clear();
            foreach (var pair in _lastPlayerPos)
                if (Time.time - pair.Value.time > 5f)
                    _stale.Add(pair.Key);
            foreach (uint id in _stale)
                _lastPlayerPos.Remove(id);
        }

        /// <summary>Anda de verdade so quando ha chao e espaco: nunca empurra para dentro de uma parede ou sob a rocha.</summary>
        private bool TryMove(Vector3 pos, Vector3 dir, float step)
        {
            var target = pos + dir * step;
            // Parede no caminho: nao anda. Se o lado esta bloqueado, o lateral e o oposto assumem
            // (o gnomo contorna, nao atravessa).
            var probeFrom = pos + Vector3.up * 0.5f;
            // The probe starts 0.5 m above the feet and reaches past the step by the body radius
            // plus a 0.35 m margin.
            if (PhysicsUtil.IsBlocked(probeFrom, probeFrom + dir * (step + BodyRadius + 0.35f), transform))
                return false;
            // O chao nao pode ficar longe demais da altura em que o gnomo esta de pe.
            if (!_worker.Mover.TryGroundHeight(target, out float ground) ||
                Mathf.Abs(ground - pos.y) > 0.45f)
                return false;
            // The gnome lands on the found ground height, which is at most 0.45 m from where it
            // stood.
            var at = new Vector3(target.x, ground, target.z);
            if (!PhysicsUtil.CapsuleFits(at, BodyRadius, 0.3f, 0.8f, transform))
                return false;
            transform.position = at;
            return true;
        }
    }
}
