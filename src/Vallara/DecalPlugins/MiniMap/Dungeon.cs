/*
 * Collects the cells of one landblock into a dictionary keyed by full cell id. The constructor
 * loads the starting cell plus every cell that cell lists as visible. LoadAll reads a cell count
 * from the landblock's file and adds the rest. VisibleCells walks visibility links outward from
 * one cell and loads unseen cells as it goes.
 */
using System;
using System.Collections.Generic;
using Decal.Filters;
using ACTypes = Decal.Adapter.Wrappers;
using Decal.Adapter;
using System.Collections.ObjectModel;

namespace Vallara.DecalPlugins.MiniMap {
	class Dungeon {
		internal static FileService fs = (FileService)CoreManager.Current.Filter<FileService>();

		private uint _landblock;
		Dictionary<uint, LandCell> _cells;

		internal Dungeon(uint cell) {
			try {
				_cells = new Dictionary<uint, LandCell>();
				// Clears the low 16 bits, so 0x01D90123 gives landblock 0x01D90000.
				_landblock = (cell >> 16) << 16;
				_cells.Add(cell, new LandCell(cell));
				//pull in the landcells that the first cell says are visible.
				foreach (uint visible in _cells[cell].VisibleCells) {
					// Visible ids are offsets added to the landblock; the start cell is already in
					// the dictionary, and Add throws on a duplicate key.
					if ((_landblock + visible) != cell) {
						//skip it if we've just added this as the original cell
						_cells.Add(_landblock + visible, new LandCell(_landblock + visible));
					}
				}

			} catch (NoSuchCellException ex) {
				throw ex;
			}
		}

		#region data loaded on demand

		internal void LoadAll() {
			byte[] data = fs.GetCellFile(65534 + (int)_landblock);
			Int32 landCellsInZone = BitConverter.ToInt32(data, 4);
			for (uint cycle = 0; cycle < landCellsInZone; cycle++) {
				// Numbering starts at 0x100, so a count of 3 adds 0x...0100, 0x...0101 and
				// 0x...0102.
				uint newLandCell = cycle + _landblock + 0x00000100;
				if (!_cells.ContainsKey(newLandCell)) {
					_cells.Add(newLandCell, new LandCell(newLandCell));
				}
			}
		}

		internal void LoadCell(uint cell) {
			if (!_cells.ContainsKey(cell)) {
				_cells.Add(cell, new LandCell(cell));
			}
		}

		#endregion //end on-demand data

		internal int CellCount {
			get { return _cells.Count; }
		}

		/// <summary>
		/// Returns null rather than throwing for a cell that is not loaded.
		/// </summary>
		internal LandCell this[uint cellId] {
			get {
				if (_cells.ContainsKey(cellId)) {
					return _cells[cellId];
				} else {
					return null;
				}
			}
		}

		internal ReadOnlyCollection<uint> LandcellIDs {
			// Copies the keys, so later loads do not change the returned list.
			get { return new ReadOnlyCollection<uint>(new List<uint>(_cells.Keys)); }
		}

		internal ReadOnlyCollection<LandCell> Landcells {
			get { return new ReadOnlyCollection<LandCell>(new List<LandCell>(_cells.Values)); }
		}

		/// <summary>
		/// Breadth-first walk; fromHere must already be loaded, because the indexer returns null
		/// for unknown ids.
		/// </summary>
		internal ReadOnlyCollection<LandCell> VisibleCells(uint fromHere) {
			List<uint> visibleCells = new List<uint>();
			Queue<uint> queue = new Queue<uint>();

			queue.Enqueue(fromHere);

			while (queue.Count > 0) {
				uint currentCell = queue.Dequeue();
				visibleCells.Add(currentCell);

				foreach (uint visibleCell in this[currentCell].VisibleCells) {
					uint candidate = _landblock + visibleCell;
					// A cell seen but not loaded yet is loaded here, so this does not need LoadAll.
					LoadCell(candidate);

					// Both checks keep each cell in the result once, in discovery order.
					if ((!queue.Contains(candidate)) && (!visibleCells.Contains(candidate))) {
						queue.Enqueue(candidate);
					}
				}
			}

			List<LandCell> cells = new List<LandCell>();
			foreach (uint i in visibleCells) {
				cells.Add(_cells[i]);
			}
			return new ReadOnlyCollection<LandCell>(cells);

		}
	}
}
