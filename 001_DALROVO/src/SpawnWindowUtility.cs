using UnityEngine;

namespace DALROVO {
	public static class SpawnWindowUtility 
	{
		/// <summary>
		/// Returns true if the current room count is within [start, end], inclusive.
		/// </summary>
		public static bool IsInRoomCountWindow(int start, int end)
		{
			return IsInRoomCountWindow((float)start, (float)end);
		}

		/// <summary>
		/// Both bounds are inclusive; with start greater than end the window is always empty.
		/// </summary>
		public static bool IsInRoomCountWindow(float start, float end)
		{
			int roomNumber = POBSceneManager.GetSpawnWindowRoomCount();
			return start <= roomNumber && end >= roomNumber;
		}
	}
}
