/*
 * Camera and microphone models plus weighted pools of reporter, cameraman and vehicle choices for
 * a news crew.
 */
namespace SixStar.Objects {
	using System.Collections.Generic;
	using GTA;

	public struct NewsCrew {
		public Model Camera;
		public Model Microphone;
		public WeightedList<PedSpawnInfo> ReporterModels;
		public WeightedList<PedSpawnInfo> CameramanModels;
		public WeightedList<VehicleInfo> VehicleModels;
	}
}
