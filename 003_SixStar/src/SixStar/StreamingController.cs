/*
 * Keeps game streaming resources requested and in memory for a limited time, then releases them.
 * Callers either load at once through Load, WaitToLoad or KeepAlive, or queue a request through
 * Request or SafeRequest. Each tracked resource maps to an expiry time on Time.Current in a static
 * dictionary. The tick handler drains the queue and releases every resource whose expiry has
 * passed. The script pauses itself when it has nothing to do, and every entry point resumes it.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using GTA;
using GTA.Native;
using GTA.Math;
using GTA.UI;
using GTA.Graphics;


namespace SixStar
{
    public class StreamingController : Script
    {
        /// <summary>
        /// Maps each tracked resource to the Time.Current value after which OnTick releases it.
        /// Keys match by resource ID.
        /// </summary>
        private static readonly ConcurrentDictionary<StreamingResource, int> LoadedResources = new ConcurrentDictionary<StreamingResource, int>();
        /// <summary>
        /// Pending requests from SafeRequest, loaded on the next tick with the default purge time.
        /// </summary>
        private static readonly ConcurrentQueue<StreamingResource> ResourcesToLoad = new ConcurrentQueue<StreamingResource>();
        /// <summary>
        /// The most recently constructed controller. The static methods use it to resume ticking
        /// after they add work.
        /// </summary>
        private static StreamingController Instance;
        private const int DefaultPurgeTime = 5000;

        public StreamingController()
        {
            Tick += OnTick;
            Interval = 50;

            // Only one controller ticks at a time: a newer instance aborts the older one and takes
            // over the shared static state.
            if (Instance != null)
                Instance.Abort();
            
            Instance = this;
        }

        /// <summary>
        /// Returns false only when the resource fails its validity check. Otherwise it returns true
        /// even if the model or asset is not yet loaded.
        /// </summary>
        private static bool Load(StreamingResource sr, int purgeTime = DefaultPurgeTime)
        {
            if (!sr.IsValidResource())
                return false;

            sr.Resource.Request();

            // Expiry only ever moves later. At Time.Current 10000 with purgeTime 5000, an existing
            // expiry of 12000 becomes 15000, but 20000 stays 20000. A negative purgeTime drops the
            // entry, so OnTick never releases it.
            if (purgeTime >= 0)
            {
                if (LoadedResources.ContainsKey(sr))
                    LoadedResources[sr] = Math.Max(LoadedResources[sr], Time.Current + purgeTime);
                else
                    LoadedResources[sr] = Time.Current + purgeTime;
            }
            else
            {
                LoadedResources.TryRemove(sr, out _);
            }

            // The tick handler may have paused itself on an empty state, so it must resume to
            // purge this entry later.
            Instance?.Resume();

            return true;
        }
        
        /// <summary>
        /// Blocks the calling script by yielding until the resource reports loaded. On timeout it
        /// returns false without recording an expiry.
        /// </summary>
        private static bool WaitToLoad(StreamingResource sr, int waitTime, int purgeTime = DefaultPurgeTime)
        {
            if (!sr.IsValidResource())
                return false;
            
            sr.Resource.Request();

            int requestTime = Environment.TickCount;
            while (!sr.Resource.IsLoaded)
            {
                // Measured on Environment.TickCount, not game time. With waitTime 1000, the wait
                // gives up once more than one second of real time has passed since the request.
                if (Environment.TickCount - requestTime > waitTime) return false;
                Script.Yield();
            }

            if (purgeTime >= 0)
            {
                if (LoadedResources.ContainsKey(sr))
                    LoadedResources[sr] = Math.Max(LoadedResources[sr], Time.Current + purgeTime);
                else
                    LoadedResources[sr] = Time.Current + purgeTime;
            }
            else
            {
                LoadedResources.TryRemove(sr, out _);
            }

            Instance?.Resume();

            return true;
        }
        
        private static void LoadFromQueue(StreamingResource sr)
        {
            if (!Load(sr, DefaultPurgeTime))
            {
                Log.Write(Log.Level.VERBOSE, "StreamingController", $"Requested {sr} from Queue does not exist!");
                return;
            }

            Log.Write(Log.Level.VERBOSE, "StreamingController", $"Requesting {sr} from Queue - Time = {Time.Current}.");
        }
        
        /// <summary>
        /// Wraps the resource, so an unsupported type throws ArgumentException from the
        /// StreamingResource constructor. The result is whether the resource is loaded right now,
        /// which is often false just after the first request.
        /// </summary>
        public static bool Load(IScriptStreamingResource res, int purgeTime = DefaultPurgeTime)
        {
            StreamingResource sr = new StreamingResource(res);
            
            if (!Load(sr, purgeTime))
            {
                Log.Write(Log.Level.VERBOSE, "StreamingController", $"Requested {sr} does not exist!");
                return false;
            }

            Log.Write(Log.Level.VERBOSE, "StreamingController", $"Requesting {sr} - Time = {Time.Current}.");

            return sr.Resource.IsLoaded;
        }

        public static bool Load(string res)
        {
            // Treats the name as a model and uses the default purge time.
            return Load(new Model(res));
        }
        
        public static bool WaitToLoad(IScriptStreamingResource res, int waitTime, int purgeTime = DefaultPurgeTime)
        {
            StreamingResource sr = new StreamingResource(res);
            
            if (!WaitToLoad(sr, waitTime, purgeTime))
            {
                Log.Write(Log.Level.VERBOSE, "StreamingController", $"Requested {sr} cannot be loaded in memory!");
                return false;
            }

            Log.Write(Log.Level.VERBOSE, "StreamingController", $"Requesting {sr} - Time = {Time.Current}.");

            return sr.Resource.IsLoaded;
        }
        
        /// <summary>
        /// Only queues the resource, so a false result means it is not loaded yet. A later call
        /// after the queue is processed can return true.
        /// </summary>
        public static bool Request(IScriptStreamingResource res)
        {
            SafeRequest(res);
            return res.IsLoaded;
        }
        
        public static void SafeRequest(IScriptStreamingResource res)
        {
            StreamingResource sr = new StreamingResource(res);
            // Contains compares with StreamingResource.Equals, so a second request for the same ID
            // is skipped while the first is still queued.
            if (!ResourcesToLoad.Contains(sr))
            {
                ResourcesToLoad.Enqueue(sr);
            }

            Instance?.Resume();
        }
        
        /// <summary>
        /// Stops tracking the resource and releases it at once, whatever its expiry.
        /// </summary>
        public static void Remove(IScriptStreamingResource res)
        {
            StreamingResource sr = new StreamingResource(res);

            LoadedResources.TryRemove(sr, out _);
            Log.Write(Log.Level.VERBOSE, "StreamingController", $"Removing {sr} from memory - Time = {Time.Current}.");
            res.MarkAsNoLongerNeeded();
        }
        
        /// <summary>
        /// An untracked resource gets a full Load. A tracked one gets its expiry overwritten rather
        /// than maxed. At Time.Current 10000 with purgeTime 1000, an expiry of 15000 drops to
        /// 11000.
        /// </summary>
        public static void KeepAlive(IScriptStreamingResource res, int purgeTime = DefaultPurgeTime)
        {
            StreamingResource sr = new StreamingResource(res);
            if (!LoadedResources.ContainsKey(sr))
            {
                Load(res, purgeTime);
            }
            else
            {
                LoadedResources[sr] = Time.Current + purgeTime;
                Log.Write(Log.Level.VERBOSE, "StreamingController", $"Keep {sr} in memory - Time = {Time.Current}.");
            }
        }
        
        public void OnTick(object sender, EventArgs e)
        {
            // Pausing stops ticks until Load, WaitToLoad or SafeRequest calls Resume.
            if (ResourcesToLoad.Count == 0 && LoadedResources.Count == 0)
            {
                Pause();
                return;
            }
            
            // Check queue
            bool success = true;
            // The success flag ends the loop if TryDequeue fails even though IsEmpty was false a
            // moment earlier.
            while (!ResourcesToLoad.IsEmpty && success)
            {
                success = ResourcesToLoad.TryDequeue(out StreamingResource sr);
                if (success)
                {
                    LoadFromQueue(sr);
                }
            }

            
            // Remove unneeded resources
            int currentTime = Time.Current;
            // Iterates a snapshot, so removing entries does not change the set being walked. The
            // comparison is strict: an entry expiring at 15000 survives a tick at 15000 and is
            // released on the next tick after it.
            foreach (KeyValuePair<StreamingResource, int> kvp in LoadedResources.ToList())
            {
                if (currentTime > kvp.Value)
                {
                    LoadedResources.TryRemove(kvp.Key, out _);
                    kvp.Key.Resource.MarkAsNoLongerNeeded();
                    Log.Write(Log.Level.VERBOSE, "StreamingController", $"Removing {kvp.Key} as delete time expired - Time = {currentTime}.");
                }
            }
        }

        
        /// <summary>
        /// Dictionary and queue key for a streaming resource. Equality goes by the ID string, and
        /// the hash is taken from the wrapped resource.
        /// </summary>
        private class StreamingResource
        {
            public string ID { get; set; }
            public IScriptStreamingResource Resource { get; set; }

            public StreamingResource(IScriptStreamingResource res)
            {
                ID = GetResourceIdentifier(res);
                Resource = res;
            }

            /// <summary>
            /// The ID is the concrete type's ToString. Any type not listed here throws, which makes
            /// the constructor throw.
            /// </summary>
            public static string GetResourceIdentifier(IScriptStreamingResource res)
            {
                if (res is Model)
                    return ((Model)res).ToString();
                else if (res is ClipSet)
                    return ((ClipSet)res).ToString();
                else if (res is CrClipDictionary)
                    return ((CrClipDictionary)res).ToString();
                else if (res is ParticleEffectAsset)
                    return ((ParticleEffectAsset)res).ToString();
                else if (res is WeaponAsset)
                    return ((WeaponAsset)res).ToString();
                else if (res is Txd)
                    return ((Txd)res).ToString();
                else
                    throw new ArgumentException("Resource is not of a valid type");
            }

            /// <summary>
            /// Models, clip dictionaries and weapon assets are checked against the game. Every
            /// other supported type counts as valid.
            /// </summary>
            public bool IsValidResource()
            {
                if (Resource is Model model)
                    return model.IsInCdImage;
                if (Resource is CrClipDictionary clipDictionary)
                    return clipDictionary.Exists;
                if (Resource is WeaponAsset weaponAsset)
                    return weaponAsset.IsValid;
                
                return true;
            }

            /// <summary>
            /// Prefixes a readable type label to the bracketed ID for log messages.
            /// </summary>
            public override string ToString()
            {
                string type = "";

                if (Resource is Model)
                    type = "Model ";
                else if (Resource is ClipSet)
                    type = "ClipSet ";
                else if (Resource is CrClipDictionary)
                    type = "ClipDictionary ";
                else if (Resource is ParticleEffectAsset)
                    type = "ParticleEffect ";
                else if (Resource is Txd)
                    type = "TextureDictionary ";

                return type + "[" + ID + "]";
            }

            /// <summary>
            /// Also matches a raw IScriptStreamingResource by computing its ID. This lets a wrapper
            /// compare equal to an unwrapped resource with the same ID.
            /// </summary>
            public override bool Equals(object obj)
            {
                if (obj is StreamingResource sr)
                    return ID == sr.ID;
                
                if (obj is IScriptStreamingResource streamer)
                    return ID == GetResourceIdentifier(streamer);
                
                return base.Equals(obj);
            }
            
            /// <summary>
            /// Uses the wrapped resource's hash. Dictionary lookups stay consistent only while
            /// resources with equal IDs also produce equal hashes.
            /// </summary>
            public override int GetHashCode()
            {
                if (Resource is Model model)
                    return model.GetHashCode();
                else if (Resource is ClipSet clipSet)
                    return clipSet.GetHashCode();
                else if (Resource is CrClipDictionary clipDictionary)
                    return clipDictionary.GetHashCode();
                else if (Resource is ParticleEffectAsset particleAsset)
                    return particleAsset.GetHashCode();
                else if (Resource is WeaponAsset weaponAsset)
                    return weaponAsset.GetHashCode();
                else if (Resource is Txd txd)
                    return txd.GetHashCode();
                
                return base.GetHashCode();
            }
        }
    }
}
