/*
 * Records the local player's walk away from the truck as a chain of floor-anchored points and
 * shows the newest stretch as on-screen markers for walking back. TrailTools.Tick samples the
 * avatar every quarter second and casts down to find the floor. It feeds each sample to one shared
 * TrailRoute, which links, retraces, simplifies and expires points while keeping a running linked
 * distance. Tick fills visiblePoints through BuildHints, and DrawHUD only projects those cached
 * points during repaint. Scene, room or avatar changes, turning the option off and the panel
 * button all go through Reset, which clears the route and the shared flags.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using Photon.Pun;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace RepoGeral
{
    /// <summary>
    /// Points are kept oldest first, and each point's Linked flag says whether it joins the point
    /// before it. Anchor, the first sample in Observe and Expire keep the head unlinked, and
    /// Distance is the sum of linked segment lengths only.
    /// </summary>
    internal sealed class TrailRoute
    {
        internal struct Point
        {
            internal Vector3 Position;
            /// <summary>
            /// Floor is the raycast hit lifted slightly and is meaningful only when HasFloor is
            /// set; At is unscaled time in seconds.
            /// </summary>
            internal Vector3 Floor;
            internal float At;
            internal bool Linked;
            internal bool HasFloor;
        }

        /// <summary>
        /// Limits checked by Expire: point count, age in seconds (1800 is 30 minutes), and total
        /// linked length; Spacing is the smallest move that adds a point on a continuous chain.
        /// </summary>
        internal const int Capacity = 384;
        internal const float Lifetime = 1800f;
        internal const float DistanceLimit = 1200f;
        internal const float Spacing = 0.75f;
        /// <summary>
        /// One extra slot because Observe appends before Expire trims back to Capacity.
        /// </summary>
        private readonly List<Point> points = new List<Point>(Capacity + 1);
        /// <summary>
        /// Set by Break so the next appended point starts unlinked; cleared once a point is
        /// appended, while Partial stays set until Clear.
        /// </summary>
        private bool broken;

        internal int Count { get { return points.Count; } }
        internal Point this[int index] { get { return points[index]; } }
        internal float Distance { get; private set; }
        internal bool Partial { get; private set; }

        internal void Clear()
        {
            points.Clear();
            Distance = 0f;
            Partial = broken = false;
        }

        internal void Break()
        {
            broken = Partial = true;
        }

        /// <summary>
        /// Restarts the route from a single point; a sample without floor leaves the route empty.
        /// </summary>
        internal void Anchor(Point point)
        {
            Clear();
            if (point.HasFloor)
            {
                point.Linked = false;
                points.Add(point);
            }
        }

        /// <summary>
        /// Steps run in order: expire by age, mark breaks, start a chain if empty, try retracing,
        /// filter small moves, then link. Example: last point at (0,0,0) on an unbroken chain; a
        /// sample at (0.5,0,0) is dropped (0.5 &lt; 0.75), while one at (2,0,0) that passes
        /// canConnect is linked and adds 2 to Distance.
        /// </summary>
        internal void Observe(Point point, bool discontinuity, Func<Point, Point, bool> canConnect)
        {
            Expire(point.At);
            if (discontinuity) Break();
            if (!point.HasFloor)
            {
                Break();
                return;
            }
            if (points.Count == 0)
            {
                point.Linked = false;
                points.Add(point);
                broken = false;
                return;
            }

            Point last = points[points.Count - 1];
            // Retracing is tried only on a continuous chain, so a sample after a break cannot trim
            // older segments.
            if (!broken && TryRetrace(point, canConnect)) return;
            float move = Vector3.Distance(last.Position, point.Position);
            // After a break even a small move is appended, so the break is recorded as an unlinked
            // point.
            if (!broken && move < Spacing) return;
            // The 6-unit limit matches the 36 squared-distance cutoff in CanConnect.
            point.Linked = !broken && last.HasFloor && move < 6f && canConnect(last, point);
            if (!point.Linked) Partial = true;
            else Distance += move;
            points.Add(point);
            broken = false;
            Simplify();
            // Expires again because the append may push the count past Capacity or Distance past
            // DistanceLimit.
            Expire(point.At);
        }

        // Walking back over recorded segments trims the trail instead of doubling it.
        private bool TryRetrace(Point current, Func<Point, Point, bool> canConnect)
        {
            // attempts caps how many nearby segments get the costlier canConnect checks; walked is
            // trail length from the tail back to the current segment's end.
            int attempts = 0;
            float walked = 0f;
            for (int index = points.Count - 1; index > 0; index--)
            {
                // Only the current continuous chain is scanned; the first unlinked point ends the
                // search.
                if (!points[index].Linked) break;
                Point start = points[index - 1];
                Point end = points[index];
                Vector3 segment = end.Position - start.Position;
                float lengthSquared = segment.sqrMagnitude;
                // Degenerate segments are skipped without adding to walked.
                if (lengthSquared < 0.0001f) continue;
                float t = Mathf.Clamp01(Vector3.Dot(current.Position - start.Position, segment) / lengthSquared);
                Vector3 closest = start.Position + segment * t;
                float length = Mathf.Sqrt(lengthSquared);
                // Example: newest segment 2 long with t = 0.8 gives back = 0.2 * 2 = 0.4, under
                // 0.5, so ordinary forward walking near the tail is not treated as a retrace.
                float back = walked + (1f - t) * length;
                walked += length;
                if (back < 0.5f) continue;
                // The sample must lie within 0.6 units of the segment and within 0.4 units of its
                // height.
                if ((current.Position - closest).sqrMagnitude > 0.36f || Mathf.Abs(current.Position.y - closest.y) > 0.4f) continue;
                if (++attempts > 4) break;

                Point projected = current;
                projected.Position = closest;
                projected.Floor = start.Floor + (end.Floor - start.Floor) * t;
                // Both the projected spot and the segment start must be reachable from the sample
                // before anything is removed.
                if (!canConnect(current, projected) || !canConnect(start, current)) continue;

                while (points.Count > index) RemoveLast();
                // A sample within 0.1 of start is not appended; start stays the tail and the
                // sample still counts as consumed.
                if (Vector3.Distance(start.Position, current.Position) > 0.1f)
                {
                    current.Linked = true;
                    Distance += Vector3.Distance(start.Position, current.Position);
                    points.Add(current);
                }
                return true;
            }
            return false;
        }

        /// <summary>
        /// Removes the middle of the last three points when it lies on the straight line between
        /// its neighbours, in both position and floor within 0.06. The span must be between about
        /// 0.32 and 3 units. Example: (0,0,0), (1,0,0.03), (2,0,0) gives t = 0.5 and an offset of
        /// 0.03, so the middle point goes and Distance shrinks by the detour, about 0.0009.
        /// </summary>
        private void Simplify()
        {
            if (points.Count < 3) return;
            int end = points.Count - 1;
            int mid = end - 1;
            int start = end - 2;
            // Both newer segments must be linked, so a break is never smoothed away.
            if (!points[mid].Linked || !points[end].Linked) return;
            Vector3 span = points[end].Position - points[start].Position;
            if (span.sqrMagnitude > 9f || span.sqrMagnitude < 0.1f) return;
            float t = Vector3.Dot(points[mid].Position - points[start].Position, span) / span.sqrMagnitude;
            if (t <= 0f || t >= 1f ||
                Vector3.Distance(points[start].Position + span * t, points[mid].Position) > 0.06f ||
                Vector3.Distance(points[start].Floor + (points[end].Floor - points[start].Floor) * t, points[mid].Floor) > 0.06f) return;

            Distance -= Vector3.Distance(points[start].Position, points[mid].Position) +
                        Vector3.Distance(points[mid].Position, points[end].Position) - span.magnitude;
            Distance = Mathf.Max(0f, Distance);
            points.RemoveAt(mid);
        }

        private void RemoveLast()
        {
            int last = points.Count - 1;
            // Only a linked tail contributes to Distance, so only then is its length subtracted.
            if (last > 0 && points[last].Linked) Distance -= Vector3.Distance(points[last - 1].Position, points[last].Position);
            points.RemoveAt(last);
            Distance = Mathf.Max(0f, Distance);
        }

        internal void Expire(float now)
        {
            // Drops the oldest point while any limit is exceeded; removing a head whose successor
            // is unlinked leaves Distance unchanged, so the loop keeps trimming until a linked
            // length is subtracted or the list empties.
            while (points.Count > 0 && (points.Count > Capacity || now - points[0].At > Lifetime || Distance > DistanceLimit))
            {
                if (points.Count > 1 && points[1].Linked) Distance -= Vector3.Distance(points[0].Position, points[1].Position);
                points.RemoveAt(0);
                Distance = Mathf.Max(0f, Distance);
                Partial = true;
                if (points.Count > 0)
                {
                    // The new head is unlinked so Distance never counts a segment to a removed
                    // point.
                    Point head = points[0]; head.Linked = false; points[0] = head;
                }
            }
        }
    }

    internal static class TrailTools
    {
        private const float SamplePeriod = 0.25f;
        private const int MaxVisible = 8;
        private static ConfigEntry<bool> enabled;
        private static readonly TrailRoute route = new TrailRoute();
        private static readonly Vector3[] visiblePoints = new Vector3[MaxVisible];
        /// <summary>
        /// Shared hit buffer for the floor cast and every visibility cast; a full buffer is treated
        /// as inconclusive by both.
        /// </summary>
        private static readonly RaycastHit[] visibilityHits = new RaycastHit[24];
        /// <summary>
        /// Cached delegate passed to Observe each tick instead of converting the method group every
        /// call.
        /// </summary>
        private static readonly Func<TrailRoute.Point, TrailRoute.Point, bool> connectionQuery = CanConnect;
        /// <summary>
        /// anchored means a truck sample has started the route; gap means the next sample must not
        /// link; hadPosition means lastPosition is valid for the teleport test.
        /// </summary>
        private static bool anchored, gap, ready, hadPosition;
        /// <summary>
        /// scene holds a scene handle captured by Reset; int.MinValue is a placeholder until Reset
        /// runs.
        /// </summary>
        private static int scene = int.MinValue, visibleCount;
        private static object room;
        private static PlayerAvatar observedPlayer;
        private static Vector3 lastPosition;
        private static float nextSample;
        private static GUIStyle label;
        private static string status = "Passe pelo caminhão para começar a gravar.";
        private static readonly GUIContent caption = new GUIContent("Volta ao caminhão");
        /// <summary>
        /// -1 makes DrawHUD translate the caption on its first draw.
        /// </summary>
        private static int captionLanguage = -1;

        internal static bool HasHints { get { return enabled != null && enabled.Value && ready && visibleCount > 0; } }
        /// <summary>
        /// Example at 1920x1080: width 300, x 810, y 890. On a 200-wide screen the width shrinks to
        /// 176 and x becomes 12.
        /// </summary>
        internal static Rect CaptionArea
        {
            get
            {
                const float captionWidth = 300f;
                float width = Mathf.Min(captionWidth, Screen.width - 24);
                return new Rect((Screen.width - width) * .5f, Mathf.Max(12, Screen.height - 190), width, 26f);
            }
        }

        /// <summary>
        /// The option defaults to off; Reset captures the current scene and room as the baseline
        /// for change detection.
        /// </summary>
        internal static void Initialize(ConfigFile config)
        {
            enabled = config.Bind("Expedição - trilha", "MostrarTrilha", false, "Grava seu caminho a pé desde o caminhão e mostra pontos para refazê-lo. Só na sua tela.");
            Reset();
        }

        internal static void Reset()
        {
            route.Clear();
            hadPosition = ready = gap = anchored = false; visibleCount = 0; nextSample = 0f;
            observedPlayer = null;
            scene = (int)SceneManager.GetActiveScene().handle;
            room = PhotonNetwork.CurrentRoom;
            status = "Passe pelo caminhão para começar a gravar.";
        }

        internal static void Tick(bool levelReady)
        {
            if (enabled == null) return;
            if (!enabled.Value)
            {
                // Resets only once after the option is turned off, not every frame.
                if (ready || route.Count > 0 || anchored || hadPosition) Reset();
                return;
            }

            PlayerAvatar avatar = RuntimeSupport.LocalPlayer;
            // Room is compared by reference and the avatar by identity, so rejoining or respawning
            // as a new avatar starts a fresh route.
            if (scene != (int)SceneManager.GetActiveScene().handle || room != PhotonNetwork.CurrentRoom ||
                (observedPlayer != null && observedPlayer != avatar)) Reset();
            observedPlayer = avatar;

            ready = levelReady;
            // Hiding runs every frame before the sample throttle; gap keeps the next sample from
            // linking across the pause.
            if (!ready || !avatar)
            {
                visibleCount = 0;
                gap = true;
                hadPosition = false;
                return;
            }
            if (Time.unscaledTime < nextSample) return;
            nextSample = Time.unscaledTime + SamplePeriod;

            if (PlayerState.IsDead(avatar))
            {
                visibleCount = 0;
                gap = true;
                hadPosition = false;
                return;
            }

            Vector3 position = avatar.transform.position;
            // A jump of 6 units or more between samples (36 squared) counts as a discontinuity.
            bool teleport = hadPosition && (position - lastPosition).sqrMagnitude >= 36f;
            lastPosition = position; hadPosition = true;
            if (FlightTools.Flying || FlightTools.ThroughWalls)
            {
                // Breaking the route marks it Partial, and the flight stretch itself is never
                // recorded.
                gap = true; route.Break(); visibleCount = 0;
                status = "Gravação pausada durante o voo. Volte a andar para gravar outro trecho.";
                return;
            }

            // The in-truck flag is read from a named field on the room volume check.
            bool inTruck = avatar.RoomVolumeCheck && RuntimeSupport.Get<bool>(avatar.RoomVolumeCheck, "inTruck");
            TrailRoute.Point current = Sample(avatar, position);
            if (inTruck)
            {
                // Re-anchoring on every truck sample makes the trail start from the last spot
                // inside the truck.
                if (current.HasFloor) { route.Anchor(current); anchored = true; gap = false; }
                visibleCount = 0;
                status = current.HasFloor ? "Pronto. Saia do caminhão para gravar o caminho de volta." : "Aguardando piso no caminhão.";
                return;
            }
            if (!anchored) { status = "Passe pelo caminhão para começar a gravar."; visibleCount = 0; return; }

            // The non-short-circuit or combines both discontinuity sources for this one sample.
            route.Observe(current, gap | teleport, connectionQuery);
            // A floorless sample makes the next one start unlinked.
            gap = !current.HasFloor;
            visibleCount = 0;
            if (current.HasFloor) BuildHints(avatar, current);
            caption.text = route.Partial ? "Trilha parcial · refaça os pontos" : "Volta ao caminhão · refaça os pontos";
            // Status shows the linked distance rounded to whole units.
            status = (route.Partial ? "Trecho parcial" : "Caminho gravado") + " · " + Mathf.RoundToInt(route.Distance) +
                     " m" + (visibleCount == 0 ? ". Vire a câmera para reencontrar os pontos." : ". Siga os pontos no chão para voltar.");
        }

        // Iterates inward from newest to oldest so the visible return path stays bounded and frame stable.
        private static void BuildHints(PlayerAvatar player, TrailRoute.Point current)
        {
            // Starts at the player's sample and steps back through recorded points, placing marks
            // at most 1.2 units apart along the floor. Marks near the feet or hidden from the
            // camera are skipped. It stops after 8 visible marks, 16 inspections, 32 marks or 18
            // units of trail.
            if (route.Count == 0) return;
            Camera camera = SemiFunc.MainCamera();
            Vector3 eye = camera ? CameraMode.RenderedPosition(camera) : current.Position + Vector3.up;
            TrailRoute.Point toward = current;
            int inspected = 0, marks = 0;
            float gained = 0f;
            for (int index = route.Count - 1; index >= 0 && visibleCount < MaxVisible && inspected < 16 && marks < 32; index--)
            {
                TrailRoute.Point from = route[index];
                // Stops at a floorless point or where the newer point does not link back to this
                // one, so hints never jump a break.
                if (!from.HasFloor || (index < route.Count - 1 && !route[index + 1].Linked)) break;
                inspected++;
                if (!CanConnect(toward, from)) break;
                float distance = Vector3.Distance(toward.Floor, from.Floor);
                if (gained + distance > 18f) break;
                // Example: a 3-unit segment gives ceil(2.5) = 3 marks at one third, two thirds and
                // the full way.
                int marksOnSegment = Mathf.Max(1, Mathf.CeilToInt(distance / 1.2f));
                for (int step = 1; step <= marksOnSegment && visibleCount < MaxVisible && inspected < 16 && marks < 32; step++)
                {
                    marks++;
                    Vector3 point = toward.Floor + (from.Floor - toward.Floor) * (step / (float)marksOnSegment);
                    // Marks within 0.8 units of the player's own floor point (0.64 squared) are
                    // skipped.
                    if ((point - current.Floor).sqrMagnitude < .64f) continue;
                    inspected++;
                    if (VisibleSegment(player, eye, point)) visiblePoints[visibleCount++] = point;
                }
                gained += distance;
                toward = from;
            }
        }

        private static TrailRoute.Point Sample(PlayerAvatar player, Vector3 position)
        {
            TrailRoute.Point point = new TrailRoute.Point { Position = position, At = Time.unscaledTime };
            // Casts 2.5 units down from 0.35 above the avatar position so a floor slightly above
            // the feet is still hit.
            int hitCount = Physics.RaycastNonAlloc(position + Vector3.up * .35f, Vector3.down,
                visibilityHits, 2.5f, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore);
            if (hitCount >= visibilityHits.Length) return point;
            float nearest = float.MaxValue;
            for (int index = 0; index < hitCount; index++)
            {
                RaycastHit hit = visibilityHits[index];
                // Ignores the player's own colliders, grabbable physics objects, surfaces steeper
                // than about 63 degrees (normal.y below 0.45) and hits farther than the nearest
                // accepted one.
                if (!hit.collider || SelfCollider(player, hit.collider) || hit.collider.GetComponentInParent<PhysGrabObject>() ||
                    hit.normal.y < .45f || hit.distance >= nearest) continue;
                nearest = hit.distance;
                point.Floor = hit.point + Vector3.up * .06f; point.HasFloor = true;
            }
            return point;
        }

        private static bool SelfCollider(PlayerAvatar player, Collider collider)
        {
            return collider.GetComponentInParent<PlayerAvatar>() == player ||
                (PlayerController.instance && collider.transform.IsChildOf(PlayerController.instance.transform));
        }

        private static bool CanConnect(TrailRoute.Point from, TrailRoute.Point to)
        {
            if (!from.HasFloor || !to.HasFloor || (from.Position - to.Position).sqrMagnitude >= 36f) return false;
            return VisibleSegment(observedPlayer, from.Floor + Vector3.up * .55f, to.Floor + Vector3.up * .55f);
        }

        private static bool VisibleSegment(PlayerAvatar player, Vector3 from, Vector3 to)
        {
            Vector3 delta = to - from;
            float distance = delta.magnitude;
            if (distance < .1f) return true;
            // The ray stops 0.04 short of the target so a surface at the endpoint itself does not
            // count as blocking.
            int hitCount = Physics.RaycastNonAlloc(from, delta / distance, visibilityHits, distance - .04f,
                Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore);
            if (hitCount >= visibilityHits.Length) return false;
            for (int index = 0; index < hitCount; index++)
            {
                Collider collider = visibilityHits[index].collider;
                // Any collider other than the player's own blocks the line.
                if (collider && !SelfCollider(player, collider)) return false;
            }
            return true;
        }

        internal static void DrawPanel()
        {
            if (enabled == null) { HudTheme.Hint("Trilha indisponível nesta sessão."); return; }
            HudTheme.Section("Encontre o caminho de volta",
                "1. Passe pelo caminhão.  2. Explore a pé.  3. Refaça os pontos no chão.");
            // The toggle writes straight to the config entry, so Tick sees the change on its next
            // call.
            enabled.Value = HudTheme.Toggle(enabled.Value, "Mostrar minha trilha",
                "Aparece só para você; segue o caminho que você percorreu.");
            if (!enabled.Value) return;
            HudTheme.Hint(status);
            HudTheme.Hint("Voo, morte e teleporte interrompem o trecho. A trilha não garante que o caminho continue livre.");
            HudTheme.Button("Gravar um novo caminho", Reset);
        }

        internal static void DrawHUD()
        {
            // Runs only during repaint, so the markers are drawn once per frame.
            if (!HasHints || Event.current == null || Event.current.type != EventType.Repaint) return;
            Camera camera = SemiFunc.MainCamera();
            if (!camera) return;
            if (label == null)
                label = new GUIStyle(GUI.skin.label) { font = HudTheme.BodyFont, fontSize = 12, alignment = TextAnchor.MiddleCenter, richText = false };
            bool any = false;
            Vector2 previous = default(Vector2);
            int shown = 0;
            // Duplicate screen centers are common while crossing or circling open floor.
            for (int index = 0; index < visibleCount; index++)
            {
                Vector3 projected;
                // Skips points behind the camera, within 12 pixels of the side or bottom edges, or
                // in the top 100 pixels.
                if (!CameraMode.TryProjectWorld(camera, visiblePoints[index], out projected) || projected.z <= 0f ||
                    projected.x < 12f || projected.x > Screen.width - 12 || projected.y < 100f || projected.y > Screen.height - 12) continue;
                // Screen coordinates grow upward while GUI coordinates grow downward, so y is
                // flipped.
                Vector2 center = new Vector2(projected.x, Screen.height - projected.y);
                // Only the previously shown marker is compared, so near-duplicates that are not
                // adjacent can still both appear.
                if (shown > 0 && Vector2.Distance(previous, center) < 14f) continue;
                previous = center;
                shown++;
                // Opacity fades with age: index 0 is 0.95 and index 7 is about 0.56.
                Color accent = HudTheme.Accent; accent.a = Mathf.Lerp(.95f, .5f, index / (float)MaxVisible);
                // A dark cross is drawn first and a smaller accent cross on top, giving an
                // outlined marker.
                HudTheme.Fill(new Rect(center.x - 5f, center.y - 2f, 10f, 4f), HudTheme.Ink);
                HudTheme.Fill(new Rect(center.x - 2f, center.y - 5f, 4f, 10f), HudTheme.Ink);
                HudTheme.Fill(new Rect(center.x - 4f, center.y - 1f, 8f, 2f), accent);
                HudTheme.Fill(new Rect(center.x - 1f, center.y - 4f, 2f, 8f), accent);
                any = true;
            }
            if (!any) return;
            Rect captionArea = CaptionArea;
            Color backing = HudTheme.Ink; backing.a = .88f;
            HudTheme.Fill(captionArea, backing);
            label.normal.textColor = HudTheme.White;
            // Retranslates the caption only when the localization revision changes.
            if (captionLanguage != Localization.Revision) { captionLanguage = Localization.Revision; caption.text = L.T("Volta ao caminhão"); }
            GUI.Label(captionArea, caption, label);
        }

        internal static void Shutdown() { Reset(); enabled = null; label = null; }
    }
}
