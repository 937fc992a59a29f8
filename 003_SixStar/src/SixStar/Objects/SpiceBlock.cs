/*
 * Settings for one spice block: its type, side and night restrictions, chance, spacing, and
 * weighted model pools for props, vehicles, peds or a news crew.
 */
namespace SixStar.Objects {
	using SixStar.Enums;
	using System.Collections.Generic;

	public struct SpiceBlock {
		public SpiceType Type;
		public bool RandomModelOnly;
		public bool BothSidesOnly;
		public bool RightSideOnly;
		public bool NightOnly;
		public double Chance;
		public float BlockSpacing;
		public NewsCrew NewsCrew;
		public WeightedList<ResponseProps> PropModels;
		/// <summary>
		/// Vehicle and ped sections each pair a roadblock-group toggle with their own heading,
		/// measure, model pool and separation.
		/// </summary>
		public bool UseRoadblockGroupVehicles;
		public ModelHeading VehicleHeading;
		public ModelMeasure VehicleMeasure;
		public WeightedList<VehicleInfo> VehicleModels;
		public bool VehicleFillGunSeats;
		public float VehicleSeparation;
		public bool UseRoadblockGroupPeds;
		public ModelHeading PedHeading;
		public ModelMeasure PedMeasure;
		public WeightedList<PedSpawnInfo> PedModels;
		public float PedSeparation;
	}
}
