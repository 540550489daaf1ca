/*
 * Keeps box-shaped voxel claims owned by players, decides where new ones may go, answers ownership
 * and edit questions, and saves them as JSON. Claim derives its box from a centre and a size.
 * ClaimRegistry holds the list, hands out ids and checks placements against the world edges and
 * existing claims. ClaimSaveData reduces the registry to ids, owners and centres and rebuilds it.
 * ClaimStore writes that snapshot to disk and reads it back. Boxes are not saved, so restored
 * claims take the registry's current claim size.
 */
namespace Zalratix.Claims
{


using System.Collections.Generic; using UnityEngine;
	

#region Assets/Scripts/Claims/Claim.cs


	public sealed class Claim
	{
		public Claim(int id, string ownerId, Vector3Int centreVoxel, Vector3Int sizeInVoxels)
		{
			Id          = id;
			// A null owner is stored as empty, and IsOwnedBy never matches an empty player id.
			OwnerId     = ownerId ?? string.Empty;
			CentreVoxel = centreVoxel;
			Volume      = VolumeAround(centreVoxel, sizeInVoxels);
		}

		public int      Id          { get; }
		public string   OwnerId     { get; }
		public Vector3Int CentreVoxel { get; }
		public BoundsInt  Volume    { get; }


		/// <summary>
		/// Max edges are exclusive: a box with xMin 96 and width 9 covers x from 96 to 104.
		/// </summary>
		public bool Contains(Vector3Int voxel)
		{
			return voxel.x >= Volume.xMin && voxel.x < Volume.xMax
				&& voxel.y >= Volume.yMin && voxel.y < Volume.yMax
				&& voxel.z >= Volume.zMin && voxel.z < Volume.zMax;
		}


		/// <summary>
		/// The comparisons are strict, so boxes that only share a face, where one's xMax equals the
		/// other's xMin, do not overlap.
		/// </summary>
		public bool Overlaps(BoundsInt other)
		{
			return Volume.xMin < other.xMax && other.xMin < Volume.xMax
				&& Volume.yMin < other.yMax && other.yMin < Volume.yMax
				&& Volume.zMin < other.zMax && other.zMin < Volume.zMax;
		}


		public bool IsOwnedBy(string playerId)
		{
			// Matching is ordinal and case sensitive, and a null or empty player owns nothing, not
			// even a claim whose owner is empty.
			return !string.IsNullOrEmpty(playerId) && string.Equals(OwnerId, playerId, System.StringComparison.Ordinal);
		}



		/// <summary>
		/// Example: centre (100,20,50), size (9,8,9) gives half 4, halfDeep 4, tall 8, bury 2, so
		/// the box starts at (96,18,46) and spans 96–104 across with the centre in the middle, and
		/// 18–25 in height with a quarter below the centre. With an even width of 8 it spans
		/// 96–103. Sizes below 1 count as 1.
		/// </summary>
		public static BoundsInt VolumeAround(Vector3Int centreVoxel, Vector3Int sizeInVoxels)
		{
			int half = Mathf.Max(1, sizeInVoxels.x) / 2;
			int halfDeep = Mathf.Max(1, sizeInVoxels.z) / 2;
			int tall = Mathf.Max(1, sizeInVoxels.y);
			int bury = tall / 4;

			return new BoundsInt(centreVoxel.x - half,
			                     centreVoxel.y - bury,
			                     centreVoxel.z - halfDeep,
			                     Mathf.Max(1, sizeInVoxels.x),
			                     tall,
			                     Mathf.Max(1, sizeInVoxels.z));
		}
	}





#endregion
#region Assets/Scripts/Claims/ClaimRegistry.cs


	public sealed partial class ClaimRegistry
	{
		public ClaimRegistry(Vector3Int claimSizeInVoxels, Vector3Int worldSizeInVoxels)
		{
			_claimSize = claimSizeInVoxels;
			_worldSize = worldSizeInVoxels;
		}


		readonly Vector3Int _claimSize;
		readonly Vector3Int _worldSize;
		readonly List<Claim> _claims = new List<Claim>();
		/// <summary>
		/// Ids start at 1 and are advanced by TryPlace and Restore.
		/// </summary>
		int _nextId = 1;



		public IReadOnlyList<Claim> All       { get { return _claims; } }
		public int                  Count     { get { return _claims.Count; } }
		public Vector3Int           ClaimSize { get { return _claimSize; } }



		/// <summary>
		/// All claims share one size and offset, so two boxes overlap only when their centres are
		/// closer than this on all three axes.
		/// </summary>
		public Vector3Int MinimumChestSeparation { get { return _claimSize; } }



		/// <summary>
		/// On refusal it returns null and uses no id.
		/// </summary>
		public Claim TryPlace(string ownerId, Vector3Int centreVoxel, out ClaimRefusal refusal)
		{
			refusal = CanPlace(ownerId, centreVoxel);
			if (refusal != ClaimRefusal.None) return null;

			Claim claim = new Claim(_nextId++, ownerId, centreVoxel, _claimSize);
			_claims.Add(claim);
			return claim;
		}



		/// <summary>Why a claim centred here could not be placed, or None: the owner must be known, the
		/// volume must lie inside the world and must not overlap another claim.</summary>
		public ClaimRefusal CanPlace(string ownerId, Vector3Int centreVoxel)
		{
			if (string.IsNullOrEmpty(ownerId)) return ClaimRefusal.NoOwner;

			BoundsInt volume = Claim.VolumeAround(centreVoxel, _claimSize);
			// x and z test the whole box against the world, but y tests only the centre, so the
			// box itself may reach below zero or above the world's height.
			if (volume.xMin < 0 || volume.zMin < 0 || volume.xMax > _worldSize.x || volume.zMax > _worldSize.z
				|| centreVoxel.y < 0 || centreVoxel.y >= _worldSize.y) return ClaimRefusal.OutsideWorld;

			// Reports the first existing claim whose box meets the candidate.
			for (int i = 0; i < _claims.Count; i++)
				if (_claims[i].Overlaps(volume)) return ClaimRefusal.OverlapsAnotherClaim;
			return ClaimRefusal.None;
		}



		/// <summary>
		/// Adds the claim without the CanPlace checks and moves the next id past the largest one
		/// seen. For example, restoring ids 3 and 7 leaves the next id at 8.
		/// </summary>
		public Claim Restore(int id, string ownerId, Vector3Int centreVoxel)
		{
			Claim claim = new Claim(id, ownerId, centreVoxel, _claimSize);
			_claims.Add(claim);
			if (id >= _nextId) _nextId = id + 1;
			return claim;
		}


		public void Clear()
		{
			_claims.Clear();
			// Resetting the counter means ids given out after a Clear start again at 1.
			_nextId = 1;
		}



		/// <summary>The claim whose ground this voxel is inside, or null.</summary>
		public Claim ClaimAt(Vector3Int voxel)
		{
			// Returns the first match in list order. Placed claims cannot overlap, but restored
			// ones skip that check.
			for (int i = 0; i < _claims.Count; i++)
				if (_claims[i].Contains(voxel)) return _claims[i];
			return null;
		}

		public Claim Find(int id)
		{
			for (int i = 0; i < _claims.Count; i++) if (_claims[i].Id == id) return _claims[i];
			return null;
		}


		/// <summary>A base's defences stand down for the player it belongs to.</summary>
		public bool DefencesIgnore(string playerId, Vector3Int deviceVoxel)
		{
			if (string.IsNullOrEmpty(playerId)) return false;
			Claim claim = ClaimAt(deviceVoxel);
			// Devices on unclaimed ground never stand down.
			return claim != null && claim.IsOwnedBy(playerId);
		}


		/// <summary>Someone else's base is read-only.</summary>
		public bool CanEdit(string playerId, Vector3Int voxel)
		{
			Claim claim = ClaimAt(voxel);
			// Unclaimed ground can be edited by anyone, even a null player. Claimed ground can be
			// edited only by its owner.
			return claim == null || claim.IsOwnedBy(playerId);
		}



		/// <summary>
		/// Compares squared centre distances in long so large coordinates cannot overflow int. On a
		/// tie the earlier claim is kept. A null or empty owner means any owner. Returns null when
		/// nothing qualifies.
		/// </summary>
		public Claim NearestTo(Vector3Int voxel, string ownerId = null)
		{
			Claim best = null;
			long bestSquared = long.MaxValue;

			for (int i = 0; i < _claims.Count; i++)
			{
				Claim claim = _claims[i];
				if (!string.IsNullOrEmpty(ownerId) && !claim.IsOwnedBy(ownerId)) continue;

				long dx = claim.CentreVoxel.x - voxel.x;
				long dy = claim.CentreVoxel.y - voxel.y;
				long dz = claim.CentreVoxel.z - voxel.z;
				long squared = dx * dx + dy * dy + dz * dz;

				if (squared < bestSquared)
				{
					bestSquared = squared;
					best        = claim;
				}
			}

			return best;
		}


		/// <summary>
		/// Builds a new list on each call. A null or empty owner gives an empty list.
		/// </summary>
		public List<Claim> ClaimsOf(string ownerId)
		{
			List<Claim> mine = new List<Claim>();
			for (int i = 0; i < _claims.Count; i++)
				if (_claims[i].IsOwnedBy(ownerId)) mine.Add(_claims[i]);
			return mine;
		}



		/// <summary>
		/// None gives an empty string, and values not listed fall through to the generic chest
		/// message.
		/// </summary>
		public static string Explain(ClaimRefusal refusal)
		{
			switch (refusal)
			{
				case ClaimRefusal.None:                return string.Empty;
				case ClaimRefusal.OverlapsAnotherClaim: return "Too close to another base. Claims cannot overlap — move further away and try again.";
				case ClaimRefusal.OutsideWorld:         return "That is outside the world.";
				case ClaimRefusal.NoOwner:              return "You must be signed in to claim ground.";
				default:                                return "You cannot place a chest there.";
			}
		}
	}


	public enum ClaimRefusal
	{
		None                 = 0,
		OverlapsAnotherClaim = 1,
		OutsideWorld         = 2,
		NoOwner              = 3
	}





#endregion
#region Assets/Scripts/Claims/ClaimSaveData.cs


	[System.Serializable]
	public sealed class ClaimSaveData
	{
		public const int CurrentVersion = 1;



		public int FormatVersion = CurrentVersion;

		public List<SavedClaim> Claims = new List<SavedClaim>();



		/// <summary>
		/// A null registry gives an empty snapshot at the current version.
		/// </summary>
		public static ClaimSaveData Capture(ClaimRegistry registry)
		{
			ClaimSaveData data = new ClaimSaveData();
			if (registry == null) return data;

			for (int i = 0; i < registry.All.Count; i++)
			{
				Claim claim = registry.All[i];
				data.Claims.Add(new SavedClaim
				{
					Id      = claim.Id,
					OwnerId = claim.OwnerId,
					X       = claim.CentreVoxel.x,
					Y       = claim.CentreVoxel.y,
					Z       = claim.CentreVoxel.z
				});
			}

			return data;
		}


		public static bool Restore(ClaimSaveData data, ClaimRegistry registry)
		{
			if (data == null || registry == null) return false;

			// The check comes before Clear, so a save in the wrong version leaves the registry
			// untouched.
			if (data.FormatVersion != CurrentVersion)
			{
				Debug.LogError("[" + "Zalratix" + "] Claims save is format v" + data.FormatVersion + ", this build "
				             + "reads v" + CurrentVersion + ". Refusing to load it.");
				return false;
			}

			// Ids, owners and centres come from the save, and each box is rebuilt from the
			// registry's claim size.
			registry.Clear();

			// A missing list loads as no claims and still returns true.
			List<SavedClaim> saved = data.Claims ?? new List<SavedClaim>();
			for (int i = 0; i < saved.Count; i++)
			{
				SavedClaim claim = saved[i];
				registry.Restore(claim.Id, claim.OwnerId, new Vector3Int(claim.X, claim.Y, claim.Z));
			}

			return true;
		}
	}



	[System.Serializable]
	public struct SavedClaim
	{
		public int    Id;
		public string OwnerId;
		public int    X;
		public int    Y;
		public int    Z;
	}





#endregion
#region Assets/Scripts/Claims/ClaimStore.cs


	public static class ClaimStore
	{
		public const string FolderName  = "Claims";
		public const string DefaultName = "claims";


		/// <summary>
		/// When set, it replaces the whole folder, not just the parent of Claims.
		/// </summary>
		public static string RootOverride { get; set; }


		public static string Folder
		{
			get
			{
				if (!string.IsNullOrEmpty(RootOverride)) return RootOverride;
				return System.IO.Path.Combine(Application.persistentDataPath, FolderName);
			}
		}


		public static string PathFor(string name)
		{
			return System.IO.Path.Combine(Folder, MakeFileSafe(name) + ".json");
		}


		public static string Save(ClaimRegistry registry, string name = DefaultName)
		{
			if (registry == null) return null;
			string path = PathFor(name);

			// The text is written to a side file first and then swapped in with Replace or Move,
			// so a failed write does not truncate the existing save.
			string temporary = path + ".tmp";

			try
			{
				System.IO.Directory.CreateDirectory(Folder);

				string json = JsonUtility.ToJson(ClaimSaveData.Capture(registry), true);

				System.IO.File.WriteAllText(temporary, json);

				if (System.IO.File.Exists(path)) System.IO.File.Replace(temporary, path, null);
				else System.IO.File.Move(temporary, path);

				return path;
			}
			catch (System.Exception ex)
			{
				Debug.LogError("[" + "Zalratix" + "] Could not save claims: " + ex.Message);
				return null;
			}
		}


		public static bool LoadInto(ClaimRegistry registry, string name = DefaultName)
		{
			if (registry == null) return false;
			string path = PathFor(name);

			try
			{
				// A missing file returns false without logging, unlike unreadable or failed loads.
				if (!System.IO.File.Exists(path)) return false;

				string json = System.IO.File.ReadAllText(path);
				ClaimSaveData data = JsonUtility.FromJson<ClaimSaveData>(json);

				if (data == null)
				{
					Debug.LogError("[" + "Zalratix" + "] '" + path + "' is not readable as claims.");
					return false;
				}

				return ClaimSaveData.Restore(data, registry);
			}
			catch (System.Exception ex)
			{
				Debug.LogError("[" + "Zalratix" + "] Could not load claims: " + ex.Message);
				return false;
			}
		}



		/// <summary>
		/// Blank names fall back to DefaultName. Each character that is invalid in a file name
		/// becomes an underscore, so "a/b" becomes "a_b", and different names can end up at the
		/// same file.
		/// </summary>
		static string MakeFileSafe(string name)
		{
			if (string.IsNullOrWhiteSpace(name)) return DefaultName;
			char[] bad = System.IO.Path.GetInvalidFileNameChars();
			for (int i = 0; i < bad.Length; i++) name = name.Replace(bad[i], '_');
			return name;
		}
	}




#endregion
}
