/*
 * Tracks the shapes that use one base material and gives each shape a material built from the
 * decals on its faces. A static map records which instance owns each shape, so adding a shape here
 * takes it away from any other instance that held it. UpdateDecals and GetShapeMaterial both look
 * up a decal sequence keyed by the shape's group and its matching decal indices. A sequence is
 * created, cached and updated on first use. A shape with no matching decal falls back to the base
 * material.
 */
using System;
using System.Collections.Generic;
using LANLETRA.ProRender.Engine.Shapes;
using LANLETRA.ProRender.Framework.Data;

namespace LANLETRA.ProRender.Engine.Materials.Decals {
	public class RprDecalMaterialShapes : IDisposable {

		private RprMaterials            _materials;
		private RprMaterial             _material;
		private List<RprShape>          _shapes;
		private Dictionary<string, RprDecalSequence> _sequences;
		/// <summary>
		/// Shared by every instance. The first constructor creates it, and it maps each shape to
		/// the instance that currently holds it.
		/// </summary>
		private static Dictionary<RprShape, RprDecalMaterialShapes> _allShapes;

		public RprDecalMaterialShapes(RprMaterials materials, RprMaterial material) {
			_materials = materials;
			_material = material;

			_shapes = new List<RprShape>();
			_sequences = new Dictionary<string, RprDecalSequence>();
			if(_allShapes == null) {
				_allShapes = new Dictionary<RprShape, RprDecalMaterialShapes>();
			}
		}

		/// <summary>
		/// Removes only this instance's parts from the shared map, so other instances keep their
		/// ownership records.
		/// </summary>
		public void Dispose() {
			if(_allShapes != null) {
				foreach(RprShape shape in _shapes) {
					RprDecalMaterialShapes owner;
					if(_allShapes.TryGetValue(shape, out owner) && owner == this) {
						_allShapes.Remove(shape);
					}
				}
			}
			_shapes.Clear();
		}

		public void AddShape(RprShape shape) {
			// Dropping the shape from this list first keeps a repeated AddShape from listing the
			// shape twice. The map entry is then removed, even when this instance is the owner,
			// because Dictionary.Add below throws on an existing key.
			RemoveShape(shape);
			if(_allShapes.ContainsKey(shape)) {
				_allShapes[shape].RemoveShape(shape);
				_allShapes.Remove(shape);
			}
			_shapes.Add(shape);
			_allShapes.Add(shape, this);
		}

		public void RemoveShape(RprShape shape) {
			_shapes.Remove(shape);
		}

		public bool UpdateDecals(DecalsData data, string groupId = null) {
			bool anyChanged = false;
			foreach(RprShape shape in _shapes) {
				// A null groupId updates every shape. The flags are OR'ed, so the result is true
				// if any shape's material or sequence changed.
				if(groupId == null || groupId == shape.GroupId) {
					RprDecalSequence sequence = GetDecalSequence(data, shape, _material);
					if(sequence == null) {
						anyChanged |= shape.SetMaterial(_material);
					} else {
						anyChanged |= sequence.Update(data, shape, _material);
						anyChanged |= shape.SetMaterial(sequence.Material);
					}
				}
			}
			return anyChanged;
		}

		public RprMaterial GetShapeMaterial(DecalsData data, RprShape shape) {
			RprDecalSequence sequence = GetDecalSequence(data, shape, _material);
			if(sequence == null) {
				return _material;
			}
			sequence.Update(data, shape, _material);
			return sequence.Material;
		}

		private RprDecalSequence GetDecalSequence(DecalsData data, RprShape shape, RprMaterial material) {
			List<int> indices = new List<int>();
			string key = GetDecalIndices(data, shape, material, indices);
			if(key == null) {
				return null;
			}
			RprDecalSequence sequence = null;
			// Sequences are cached per key, so shapes with the same group and the same decal set
			// share one sequence. A new sequence is updated once as soon as it is created.
			if(!_sequences.TryGetValue(key, out sequence)) {
				sequence = new RprDecalSequence(key, indices, _materials);
				_sequences.Add(key, sequence);
				sequence.Update(data, shape, material);
			}
			return sequence;
		}

		private string GetDecalIndices(DecalsData data, RprShape shape, RprMaterial material, List<int> indices) {
			List< DecalData> decals = data.Decals;
			for(int i = 0; i < decals.Count; ++i) {
				DecalData d = decals[i];
				if(d.IsValid && d.IsAppliedToFace(shape.GroupId, shape.Id)) {
					indices.Add(i);
				}
			}
			if(indices.Count > 0) {
				// For example, group "g" with decals 0 and 3 valid and applied gives the key
				// "g/0-3". If no decal matches, the method returns null.
				return shape.GroupId + "/" + string.Join<int>("-", indices);
			}
			return null;
		}
	}
}
