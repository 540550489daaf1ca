using System.Linq;
using UnityEngine;
using Zalratix.BuildMode;
using Zalratix.Claims;
using Zalratix.Net;

namespace Zalratix.Tests
{
    /// <summary>
    /// The host's scene on the small world: the raider spawns on the central plot at (32.5, 45,
    /// 32.5) facing north, the plot's flammable wall 4 m ahead, the architect's table 4 m east and
    /// 3 m south, the cache 8 m north behind the wall.
    /// </summary>
    public abstract class JobSceneTest : HostSceneTest
    {
        protected NetworkedInventory Inventory => LocalRaider.GetComponent<NetworkedInventory>();

        protected float Health => LocalRaider.GetComponent<NetworkedHealth>().Current;

        protected static T Find<T>() where T : Object => Object.FindFirstObjectByType<T>();

        protected static T[] All<T>() where T : Object => Object.FindObjectsByType<T>(FindObjectsSortMode.None);

        /// <summary>"X Y" of a world point on the designer camera's screen, from the top left as the terminal takes it.</summary>
        protected static string At(float x, float y, float z)
        {
            Camera camera = Find<DesignerCamera>().GetComponent<Camera>();
            Vector3 local = Quaternion.Inverse(camera.transform.rotation) * (new Vector3(x, y, z) - camera.transform.position);
            float tan = (float)System.Math.Tan(camera.fieldOfView * 0.5f * Mathf.Deg2Rad);
            float sx = (local.x / local.z / (tan * Screen.width / Screen.height) + 1f) * 0.5f * Screen.width;
            float sy = (local.y / local.z / tan + 1f) * 0.5f * Screen.height;
            return System.FormattableString.Invariant($"{sx:0.0} {Screen.height - sy:0.0}");
        }

        /// <summary>Digs <paramref name="voxels"/> of building resource into the pack, looking down.</summary>
        protected void DigIntoPack(int voxels)
        {
            // The reach ends a few voxels down each way, so the raider turns a quarter after each dig.
            Play("look 0 -500", "wait 2");
            for (int i = 0; i < voxels; i++) Play("press f", "wait 2", "look 750 0");
            Play($"look {-750 * voxels} 500", "wait 2");
        }

        /// <summary>
        /// A claim for <paramref name="owner"/> over the spawn, its chest 8 m east and 8 m south, and a
        /// base installed through the server's own calls. Cells count from the claim's corner
        /// (16, 39, 0): the ground is y 6 and the raider stands in cell (16, 6, 32).
        /// </summary>
        protected void InstallBase(string owner, (string Id, int X, int Z, int Turns)[] pieces, params (int From, int To)[] wires)
        {
            NetworkedClaims claims = NetworkedClaims.Instance;
            Claim claim = claims.Registry.TryPlace(owner, new Vector3Int(40, 45, 24), out _);
            claims.ServerSpawnScenarioChest(claim);
            var plan = new BasePlan(NetworkedBases.Instance.Grid, Scene.Components);
            foreach (var piece in pieces) plan.Place(piece.Id, new Vector3Int(piece.X, 6, piece.Z), piece.Turns);
            foreach (var wire in wires) plan.AddLink(plan.IdAt(wire.From), 0, plan.IdAt(wire.To), 0);
            NetworkedBases.Instance.ServerInstallBase(claim.Id, plan);
            Frames(5);
        }

        protected static T Piece<T>() where T : Component => All<T>().First(p => p.GetComponentInParent<BaseAssembler>() != null);
    }
}
