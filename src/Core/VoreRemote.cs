using System;
using System.Collections.Generic;
using BepInEx.Logging;
using UnityEngine;

namespace Vorehalla.Core
{
	/// <summary>
	/// Destruction of swallowed prey belongs to whoever owns the record. A client without authority over a creature cannot run
	/// <c>ZNetScene.Destroy</c> for it, so removal travels to the server, and if the creature still stands after a while, the client removes it
	/// again — it knows the id.
	/// </summary>
	internal static class VoreRemote
	{
		public const string EatRpc = "VH_eaten";

		public static void Listen()
		{
			ZRoutedRpc rpc = ZRoutedRpc.instance;
			if (rpc == null) return;
			rpc.Register<ZDOID>(EatRpc, Eaten);
		}

		/// <summary>
		/// On the server, or without routed calls, the instance is taken over and destroyed right here. On a client the server is asked to remove
		/// the record, and the world is watched for a moment; if the creature is still there after <see cref="Patience"/>, removal is tried again.
		/// Returns false only when the view is missing or invalid.
		/// </summary>
		public static bool Remove(ZNetView view)
		{
			// Only a missing or invalid view returns false. Every other path returns true, even
			// when removal is still only requested of the server.
			if (view == null || !view.IsValid()) return false;

			ZDO zdo = view.GetZDO();
			ZNetScene scene = ZNetScene.instance;
			// With no ZNet at all, this peer counts as the server.
			bool onServer = ZNet.instance == null || ZNet.instance.IsServer();

			if (onServer)
			{
				// Ownership is claimed first, since the summary's rule is that only the owner's
				// Destroy removes the record.
				view.ClaimOwnership();
				scene?.Destroy(view.gameObject);
				return true;
			}

			ZRoutedRpc rpc = ZRoutedRpc.instance;
			if (rpc == null)
			{
				view.ClaimOwnership();
				scene?.Destroy(view.gameObject);
				return true;
			}

			// The routed call goes to the server's Eaten handler, which ignores it on any
			// non-server.
			rpc.InvokeRoutedRPC(EatRpc, zdo.m_uid);
			VorehallaPlugin.Trace($"[swallow] destruction of record {zdo.m_uid} delegated to server");
			// The "(Clone)" suffix is stripped only for the log line in Tick.
			Watch(zdo.m_uid, view.gameObject.name.Replace("(Clone)", ""));
			return true;
		}

		private struct Pending
		{
			public ZDOID Id;
			public string Name;
			public float At;
		}

		private static readonly List<Pending> _pending = new List<Pending>();

		/// <summary>How long to give whoever owns the record before removing it ourselves.</summary>
		private static float Patience = 3f;

		private static void Watch(ZDOID id, string name)
		{
			if (id == ZDOID.None) return;
			// The wait never drops below 0.5 s, even if Patience is set lower or to zero.
			_pending.Add(new Pending { Id = id, Name = name, At = Time.time + Mathf.Max(0.5f, Patience) });
		}

		/// <summary>
		/// Notices whether each delegated removal was honoured, and takes over when it was not.
		/// The record is resolved by id through the scene, not remembered by reference.
		/// </summary>
		public static void Tick()
		{
			if (_pending.Count == 0) return;
			ZNetScene scene = ZNetScene.instance;
			// Runs backwards so RemoveAt does not shift entries that have not been visited yet.
			for (int i = _pending.Count - 1; i >= 0; i--)
			{
				if (Time.time < _pending[i].At) continue;
				Pending p = _pending[i];
				// Each entry leaves the list before the check, so a delegated removal is retried
				// at most once.
				_pending.RemoveAt(i);

				// A missing scene is read the same as a removed creature.
				GameObject stale = scene != null ? scene.FindInstance(p.Id) : null;
				if (stale == null)
				{
					VorehallaPlugin.Trace($"[swallow] {p.Name} removed, record {p.Id} disappeared");
					continue;
				}

				VorehallaPlugin.Log.LogWarning(
					$"SWALLOW NOT COMPLETED: {p.Name} (record {p.Id}) was swallowed " +
					$"{Patience:0.#} s ago, but still stands in the world for us. " +
					$"Record owner {stale.GetComponent<ZNetView>()?.GetZDO()?.GetOwner() ?? 0L}, " +
					$"we are {ZDOMan.GetSessionID()}, server: {(ZNet.instance != null && ZNet.instance.IsServer() ? "yes" : "no")}. " +
					"On release it would double — removing it again.");
				ZNetView view = stale.GetComponent<ZNetView>();
				// The retry claims ownership locally and destroys without the server.
				if (view != null && view.IsValid()) { view.ClaimOwnership(); scene.Destroy(stale); }
			}
		}

		private static void Eaten(long sender, ZDOID id)
		{
			// A wish, not a command — the server decides what its own world holds.
			if (ZNet.instance == null || !ZNet.instance.IsServer()) return;
			// ZDOID.None never names a record.
			if (id == ZDOID.None) return;

			ZNetScene scene = ZNetScene.instance;
			GameObject go = scene != null ? scene.FindInstance(id) : null;
			if (go != null)
			{
				// Ownership is taken before Destroy, for the same reason as in Remove.
				go.GetComponent<ZNetView>()?.ClaimOwnership();
				scene.Destroy(go);
				VorehallaPlugin.Trace($"[swallow] removed {go.name} at request from {sender}");
				return;
			}

			// No instance — the record may still be left behind, so it is taken over and destroyed directly.
			ZDOMan zdoMan = ZDOMan.instance;
			ZDO zdo = zdoMan != null ? zdoMan.GetZDO(id) : null;
			if (zdo == null || !zdo.IsValid())
			{
				VorehallaPlugin.Trace($"[swallow] request from {sender}: record {id} already gone");
				return;
			}

			// The record is put under this server's session before DestroyZDO.
			zdo.SetOwner(ZDOMan.GetSessionID());
			zdoMan.DestroyZDO(zdo);
			VorehallaPlugin.Trace($"[swallow] removed record {id} without an instance at request from {sender}");
		}
	}
}
