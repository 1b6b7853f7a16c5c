/*
 * Draws a ground circle around a sign at its stored radius, shown only to the sign's builder while
 * in placement mode. Start caches the Piece and Sign and starts a coroutine. The coroutine waits
 * for ZNetScene, then clones the workbench prefab's area marker as an inactive child and gives its
 * renderer a private material copy. Each frame, Update shows or hides the marker and, while it is
 * shown, matches the projector radius to the value stored on the sign.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;

namespace ToriiTracks
{
    public class SignRadiusMarker : MonoBehaviour
    {
        private GameObject _markerInstance;
        private CircleProjector _projector;
        private Piece _piece;
        private Sign _sign;
        private Material _material;

        private void Start()
        {
            _piece = GetComponent<Piece>();
            _sign = GetComponent<Sign>();
            StartCoroutine(SetupMarkerRoutine());
        }

        private IEnumerator SetupMarkerRoutine()
        {
            // Wait for ZNetScene to be available if objects were placed very early
            while (ZNetScene.instance == null)
                yield return null;

            // If the workbench prefab or its area marker is missing, no marker is created and
            // Update returns early forever.
            GameObject workbench = ZNetScene.instance.GetPrefab("piece_workbench");
            if (workbench != null)
            {
                CraftingStation station = workbench.GetComponent<CraftingStation>();
                if (station != null && station.m_areaMarker != null)
                {
                    // Parenting to the sign makes the marker follow it and be destroyed along with
                    // it.
                    _markerInstance = UnityEngine.Object.Instantiate(station.m_areaMarker, transform.position, Quaternion.identity, transform);
                    _markerInstance.SetActive(false);
                    _projector = _markerInstance.GetComponent<CircleProjector>();

                    Renderer rend = _markerInstance.GetComponentInChildren<Renderer>();
                    if (rend != null)
                    {
                        // The copy keeps this marker's material separate from the shared material
                        // used by the prefab and other markers.
                        rend.material = _material = new Material(rend.sharedMaterial);
                    }
                }
            }
        }

        // The engine does not free a material with its renderer, so the copy is destroyed here.
        private void OnDestroy()
        {
            if (_material != null) Destroy(_material);
        }

        private void Update()
        {
            // Update does nothing until the coroutine has created the marker, and also when there
            // is no local player or Piece.
            if (_markerInstance == null || Player.m_localPlayer == null || _piece == null) return;

            bool shouldShow = false;

            if (_piece.GetCreator() == Player.m_localPlayer.GetPlayerID())
            {
                if (Player.m_localPlayer.InPlaceMode())
                {
                    shouldShow = true;
                }
            }

            if (_markerInstance.activeSelf != shouldShow)
            {
                _markerInstance.SetActive(shouldShow);
            }

            // Force update radius dynamically if it was restored from ZDO after load
            if (shouldShow && _projector != null && _sign != null)
            {
                // The radius is read each frame while the marker is shown, falling back to the
                // configured base radius.
                float currentRad = _sign.GetStoredRadius(ToriiTracksPlugin.BaseRadiusConfig.Value);
                // The 0.01 tolerance keeps tiny float differences from triggering a rebuild.
                if (Mathf.Abs(_projector.m_radius - currentRad) > 0.01f)
                {
                    _projector.m_radius = currentRad;
                    // The segment count grows with the radius and never drops below 20: radius 10
                    // gives 40 segments, while radius 3 gives 12, which is raised to 20.
                    _projector.m_nrOfSegments = Mathf.Max(20, Mathf.RoundToInt(currentRad * 4));
                    // The off-then-on cycle is used to make the projector pick up its new radius
                    // and segment count.
                    _markerInstance.SetActive(false);
                    _markerInstance.SetActive(true);
                }
            }
        }
    }
}
