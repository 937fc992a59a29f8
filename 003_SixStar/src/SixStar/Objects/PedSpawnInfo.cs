/*
 * Holds the settings for spawning one kind of ped: model, blip, health and armor, juggernaut
 * options, weapon loadout, and clothing components and props. Components and props each come as
 * fixed, random, restricted and weather-dependent sets. The constructor fills defaults (100
 * health, no armor, unarmed, empty collections), so callers can add to the lists without creating
 * them first. ArmorIfComponent is the one collection left null. Equality and hashing use only the
 * tag, so two infos with the same tag count as one entry in a dictionary or set.
 */
using GTA;
using SixStar.Enums;
using System.Collections.Generic;

namespace SixStar.Objects
{
    public struct PedSpawnInfo
    {
        /// <summary>
        /// Pairs a component slot and drawable index with an armor value; entries of this type make
        /// up ArmorIfComponent.
        /// </summary>
        public struct ArmorPedComponent
        {
            public PedComponentType Component;
            public int Drawable;
            public int Armor;
        }

        public struct RandomPedComponent
        {
            /// <summary>
            /// A list of pairs rather than a dictionary, so the same component slot can appear more
            /// than once.
            /// </summary>
            public List<KeyValuePair<PedComponentType, PedComponentInfo>> RandomComponents;
        }

        public struct RandomPedProp
        {
            public List<KeyValuePair<PedPropAnchorPoint, PedPropInfo>> RandomProps;
        }

        /// <summary>
        /// The restricted entries sit in a dictionary keyed by slot, so each slot appears at most
        /// once there. The replacements are a list in which slots may repeat.
        /// </summary>
        public struct RestrictPedComponent
        {
            public Dictionary<PedComponentType, PedComponentInfo> RestrictedComponents;
            public List<KeyValuePair<PedComponentType, PedComponentInfo>> ReplaceWithComponents;
        }

        public struct RestrictPedProp
        {
            public Dictionary<PedPropAnchorPoint, PedPropInfo> RestrictedProps;
            public List<KeyValuePair<PedPropAnchorPoint, PedPropInfo>> ReplaceWithProps;
        }

        /// <summary>
        /// Weather variants hold a single slot/value pair each; more than one is expressed as
        /// several list entries.
        /// </summary>
        public struct WeatherPedComponent
        {
            public KeyValuePair<PedComponentType, PedComponentInfo> WeatherComponent;
        }

        public struct WeatherPedProp
        {
            public KeyValuePair<PedPropAnchorPoint, PedPropInfo> WeatherProp;
        }

        private string tag;
        public string Tag { get => tag; private set => tag = value; }

        private Model model;
        public Model Model { get => model; set => model = value; }
        private string modelstr;
        public string ModelName { get => modelstr; set => modelstr = value; }

        public BlipInfo? BlipInfo;

        public int Health;
        public int Armor;
        public List<ArmorPedComponent> ArmorIfComponent;
        public bool K9;

        public bool Juggernaut;
        public JuggernautType JuggernautType;

        public LoadoutInfo Loadout;

        public Dictionary<PedComponentType, PedComponentInfo> PedComponents;
        public List<RandomPedComponent> RandomPedComponents;
        public List<RestrictPedComponent> RestrictPedComponents;
        public List<WeatherPedComponent> WeatherPedComponents;

        public bool GenericRandomProps;
        public Dictionary<PedPropAnchorPoint, PedPropInfo> PedProps;
        public List<RandomPedProp> RandomPedProps;
        public List<RestrictPedProp> RestrictPedProps;
        public List<WeatherPedProp> WeatherPedProps;

        public PedSpawnInfo(string tag)
        {
            Tag = tag;
            Model = new Model();
            ModelName = string.Empty;
            BlipInfo = null;
            
            Health = 100;
            Armor = 0;
            // Left null rather than empty, unlike every other collection set here.
            ArmorIfComponent = null;
            K9 = false;

            Juggernaut = false;
            JuggernautType = JuggernautType.Heavy;

            // Starts with LoadoutInfo.Unarmed, a loadout tagged "none" that has RemoveAllWeapons
            // set.
            Loadout = LoadoutInfo.Unarmed;

            PedComponents = new Dictionary<PedComponentType, PedComponentInfo>();
            RandomPedComponents = new List<RandomPedComponent>();
            RestrictPedComponents = new List<RestrictPedComponent>();
            WeatherPedComponents = new List<WeatherPedComponent>();

            GenericRandomProps = false;
            PedProps = new Dictionary<PedPropAnchorPoint, PedPropInfo>();
            RandomPedProps = new List<RandomPedProp>();
            RestrictPedProps = new List<RestrictPedProp>();
            WeatherPedProps = new List<WeatherPedProp>();
        }

        public override bool Equals(object obj)
        {
            if (obj is PedSpawnInfo info)
                return info.Tag == Tag;
            return false;
        }

        public override int GetHashCode()
        {
            return Tag.GetHashCode();
        }
    }
}
