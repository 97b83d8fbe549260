/*
 * Exposes the native glTF import and export entry points as static methods. Each private extern
 * binds one exported function by name, and each public method forwards its arguments unchanged and
 * hands the Int32 status to Check; GLTF_GetAnimation is the only exception and returns its pointer
 * directly. The class keeps no state of its own beyond the library name. Imported lists, group
 * links and animations live in the native library between ImportFromGLTF and
 * GLTF_ReleaseImportedData. All pointers and buffers belong to the caller, and nothing here tests
 * them for zero or size before the call.
 */
using System;

using static LANLETRA.ProRender.Engine.Core.Rpr;

namespace LANLETRA.ProRender.Engine.Core
{
    /// <summary>
    /// Managed wrappers over the native glTF import and export library; every call returning a
    /// status goes through Check so failures surface as exceptions.
    /// </summary>
    public static class RprGLTF
    {
        /// <summary>
        /// Resolved by the loader at first call, so the library must be on the DLL search path or
        /// loading fails then, not at startup.
        /// </summary>
        private const string DllName = "ProRenderGLTF";

        /// <summary>
        /// No CharSet is given, so filename uses the DllImport default and reaches the native side
        /// as a null-terminated ANSI string converted from the managed string. The four IntPtr
        /// handles pass through as opaque values.
        /// </summary>
        [System.Runtime.InteropServices.DllImport(DllName, EntryPoint = "rprImportFromGLTF")]
        private static extern Int32 rprImportFromGLTF(string filename, IntPtr context, IntPtr materialSystem, IntPtr uberMatContext, IntPtr scene);


        /// <summary>
        /// scenes points to an array of scene handles and sceneCount is its length as an Int64, so
        /// the native count parameter must be 64 bits wide on every platform, unlike the
        /// pointer-sized UIntPtr used by the group queries.
        /// </summary>
        [System.Runtime.InteropServices.DllImport(DllName, EntryPoint = "rprExportToGLTF")]
        private static extern Int32 rprExportToGLTF(string filename, IntPtr context, IntPtr materialSystem, IntPtr uberMatContext, IntPtr scenes, Int64 sceneCount);


        /// <summary>
        /// The List functions take a caller-owned buffer, its size in bytes and a pointer that
        /// receives the element count.
        /// </summary>
        [System.Runtime.InteropServices.DllImport(DllName, EntryPoint = "rprGLTF_ListImported_Shapes")]
        private static extern Int32 rprGLTF_ListImported_Shapes(IntPtr Shapes, Int32 sizeShapeBytes, IntPtr numberOfShapes);

        /// <summary>
        /// Same buffer, byte size and count-pointer contract as the shapes list; because the size
        /// is an Int32, one buffer can describe at most Int32.MaxValue bytes.
        /// </summary>
        [System.Runtime.InteropServices.DllImport(DllName, EntryPoint = "rprGLTF_ListImported_Lights")]
        private static extern Int32 rprGLTF_ListImported_Lights(IntPtr Lights, Int32 sizeLightsBytes, IntPtr numberOfLights);

        [System.Runtime.InteropServices.DllImport(DllName, EntryPoint = "rprGLTF_ListImported_Images")]
        private static extern Int32 rprGLTF_ListImported_Images(IntPtr Images, Int32 sizeImagesBytes, IntPtr numberOfImages);

        [System.Runtime.InteropServices.DllImport(DllName, EntryPoint = "rprGLTF_ListImported_Cameras")]
        private static extern Int32 rprGLTF_ListImported_Cameras(IntPtr Cameras, Int32 sizeCamerasBytes, IntPtr numberOfCameras);

        [System.Runtime.InteropServices.DllImport(DllName, EntryPoint = "rprGLTF_ListImported_MaterialNodes")]
        private static extern Int32 rprGLTF_ListImported_MaterialNodes(IntPtr MaterialNodes, Int32 sizeMaterialNodesBytes, IntPtr numberOfMaterialNodes);

        /// <summary>
        /// Same parameter shape as the material node list, bound to its own native entry point, so
        /// the two lists are filled independently.
        /// </summary>
        [System.Runtime.InteropServices.DllImport(DllName, EntryPoint = "rprGLTF_ListImported_MaterialX")]
        private static extern Int32 rprGLTF_ListImported_MaterialX(IntPtr MaterialNodes, Int32 sizeMaterialNodesBytes, IntPtr numberOfMaterialNodes);

        [System.Runtime.InteropServices.DllImport(DllName, EntryPoint = "rprGLTF_ListImported_PostEffects")]
        private static extern Int32 rprGLTF_ListImported_PostEffects(IntPtr PostEffects, Int32 sizePostEffectsBytes, IntPtr numberOfPostEffects);

        [System.Runtime.InteropServices.DllImport(DllName, EntryPoint = "rprGLTF_ListImported_HeteroVolumes")]
        private static extern Int32 rprGLTF_ListImported_HeteroVolumes(IntPtr HeteroVolumes, Int32 sizeHeteroVolumesBytes, IntPtr numberOfHeteroVolumes);

        /// <summary>
        /// Its size parameter keeps the name sizeShapeBytes, but it is the byte size of the Buffers
        /// array passed with it, as for the other lists.
        /// </summary>
        [System.Runtime.InteropServices.DllImport(DllName, EntryPoint = "rprGLTF_ListImported_Buffer")]
        private static extern Int32 rprGLTF_ListImported_Buffer(IntPtr Buffers, Int32 sizeShapeBytes, IntPtr numberOfBuffers);


        /// <summary>
        /// groupName is marshaled as an ANSI string like filename, and the shape handle is passed
        /// as is.
        /// </summary>
        [System.Runtime.InteropServices.DllImport(DllName, EntryPoint = "rprGLTF_AssignShapeToGroup")]
        private static extern Int32 rprGLTF_AssignShapeToGroup(IntPtr shape, string groupName);

        [System.Runtime.InteropServices.DllImport(DllName, EntryPoint = "rprGLTF_AssignCameraToGroup")]
        private static extern Int32 rprGLTF_AssignCameraToGroup(IntPtr camera, string groupName);

        /// <summary>
        /// Both arguments are group names, so groups are linked to each other by name rather than
        /// by handle.
        /// </summary>
        [System.Runtime.InteropServices.DllImport(DllName, EntryPoint = "rprGLTF_AssignParentGroupToGroup")]
        private static extern Int32 rprGLTF_AssignParentGroupToGroup(string groupChild, string groupParent);


        /// <summary>
        /// The group name is written into a caller's buffer of the given size, with a size_ret
        /// pointer for the returned length.
        /// </summary>
        [System.Runtime.InteropServices.DllImport(DllName, EntryPoint = "rprGLTF_GetParentGroupFromShape")]
        private static extern Int32 rprGLTF_GetParentGroupFromShape(IntPtr shape, UIntPtr size, System.Text.StringBuilder groupName, IntPtr size_ret);

        /// <summary>
        /// Same buffer contract as the shape variant; size is a UIntPtr so it matches a
        /// pointer-sized native size argument in both 32-bit and 64-bit processes.
        /// </summary>
        [System.Runtime.InteropServices.DllImport(DllName, EntryPoint = "rprGLTF_GetParentGroupFromCamera")]
        private static extern Int32 rprGLTF_GetParentGroupFromCamera(IntPtr camera, UIntPtr size, System.Text.StringBuilder groupName, IntPtr size_ret);

        /// <summary>
        /// The child group is identified by its name string instead of a handle, and the parent
        /// name comes back in the same kind of StringBuilder buffer.
        /// </summary>
        [System.Runtime.InteropServices.DllImport(DllName, EntryPoint = "rprGLTF_GetParentGroupFromGroup")]
        private static extern Int32 rprGLTF_GetParentGroupFromGroup(string groupChild, UIntPtr size, System.Text.StringBuilder groupName, IntPtr size_ret);


        /// <summary>
        /// Frees the lists built by the last import; handles obtained from the List functions
        /// should not be used after this.
        /// </summary>
        [System.Runtime.InteropServices.DllImport(DllName, EntryPoint = "rprGLTF_ReleaseImportedData")]
        private static extern Int32 rprGLTF_ReleaseImportedData();


        /// <summary>
        /// Returns a raw pointer without a status code, so it is not routed through Check.
        /// </summary>
        [System.Runtime.InteropServices.DllImport(DllName, EntryPoint = "rprGLTF_GetAnimation")]
        private static extern IntPtr rprGLTF_GetAnimation(Int32 animIndex);

        [System.Runtime.InteropServices.DllImport(DllName, EntryPoint = "rprGLTF_AddAnimation")]
        private static extern Int32 rprGLTF_AddAnimation(IntPtr anim);


        /// <summary>
        /// The scene is filled from the file using the given context, material system and
        /// uber-material context; a nonzero status throws.
        /// </summary>
        public static void ImportFromGLTF(string filename, IntPtr context, IntPtr materialSystem, IntPtr uberMatContext, IntPtr scene)
        {
            // The wrapper adds no argument checks of its own, so a bad filename or handle is
            // reported only through the status that Check receives.
            Check(rprImportFromGLTF(filename, context, materialSystem, uberMatContext, scene));
        }

        /// <summary>
        /// Exports sceneCount scenes read from the array at scenes.
        /// </summary>
        public static void ExportToGLTF(string filename, IntPtr context, IntPtr materialSystem, IntPtr uberMatContext, IntPtr scenes, Int64 sceneCount)
        {
            // scenes must point to at least sceneCount contiguous scene handles; the wrapper
            // passes both values through without reading them.
            Check(rprExportToGLTF(filename, context, materialSystem, uberMatContext, scenes, sceneCount));
        }

        /// <summary>
        /// The wrappers from here on share one pattern: forward every argument unchanged and pass
        /// the returned status to Check.
        /// </summary>
        public static void GLTF_ListImported_Shapes(IntPtr Shapes, Int32 sizeShapeBytes, IntPtr numberOfShapes)
        {
            // sizeShapeBytes is a byte count, not an element count: room for 8 handles in a 64-bit
            // process is 8 × IntPtr.Size = 64 bytes. numberOfShapes must point to writable memory
            // for the count.
            Check(rprGLTF_ListImported_Shapes(Shapes, sizeShapeBytes, numberOfShapes));
        }

        public static void GLTF_ListImported_Lights(IntPtr Lights, Int32 sizeLightsBytes, IntPtr numberOfLights)
        {
            Check(rprGLTF_ListImported_Lights(Lights, sizeLightsBytes, numberOfLights));
        }

        public static void GLTF_ListImported_Images(IntPtr Images, Int32 sizeImagesBytes, IntPtr numberOfImages)
        {
            Check(rprGLTF_ListImported_Images(Images, sizeImagesBytes, numberOfImages));
        }

        public static void GLTF_ListImported_Cameras(IntPtr Cameras, Int32 sizeCamerasBytes, IntPtr numberOfCameras)
        {
            Check(rprGLTF_ListImported_Cameras(Cameras, sizeCamerasBytes, numberOfCameras));
        }

        public static void GLTF_ListImported_MaterialNodes(IntPtr MaterialNodes, Int32 sizeMaterialNodesBytes, IntPtr numberOfMaterialNodes)
        {
            Check(rprGLTF_ListImported_MaterialNodes(MaterialNodes, sizeMaterialNodesBytes, numberOfMaterialNodes));
        }

        public static void GLTF_ListImported_MaterialX(IntPtr MaterialNodes, Int32 sizeMaterialNodesBytes, IntPtr numberOfMaterialNodes)
        {
            Check(rprGLTF_ListImported_MaterialX(MaterialNodes, sizeMaterialNodesBytes, numberOfMaterialNodes));
        }

        public static void GLTF_ListImported_PostEffects(IntPtr PostEffects, Int32 sizePostEffectsBytes, IntPtr numberOfPostEffects)
        {
            Check(rprGLTF_ListImported_PostEffects(PostEffects, sizePostEffectsBytes, numberOfPostEffects));
        }

        public static void GLTF_ListImported_HeteroVolumes(IntPtr HeteroVolumes, Int32 sizeHeteroVolumesBytes, IntPtr numberOfHeteroVolumes)
        {
            Check(rprGLTF_ListImported_HeteroVolumes(HeteroVolumes, sizeHeteroVolumesBytes, numberOfHeteroVolumes));
        }

        /// <summary>
        /// Same contract as the other lists, with the byte size passed under the parameter name
        /// sizeShapeBytes.
        /// </summary>
        public static void GLTF_ListImported_Buffer(IntPtr Buffers, Int32 sizeShapeBytes, IntPtr numberOfBuffers)
        {
            Check(rprGLTF_ListImported_Buffer(Buffers, sizeShapeBytes, numberOfBuffers));
        }

        public static void GLTF_AssignShapeToGroup(IntPtr shape, string groupName)
        {
            // The group is named by string, so a later parent lookup for this shape returns the
            // name given here.
            Check(rprGLTF_AssignShapeToGroup(shape, groupName));
        }

        public static void GLTF_AssignCameraToGroup(IntPtr camera, string groupName)
        {
            Check(rprGLTF_AssignCameraToGroup(camera, groupName));
        }

        public static void GLTF_AssignParentGroupToGroup(string groupChild, string groupParent)
        {
            // Child and parent are both plain names, so a name typed differently here refers to a
            // different group.
            Check(rprGLTF_AssignParentGroupToGroup(groupChild, groupParent));
        }

        public static void GLTF_GetParentGroupFromShape(IntPtr shape, UIntPtr size, System.Text.StringBuilder groupName, IntPtr size_ret)
        {
            // The marshaler builds the native buffer from the StringBuilder's capacity and copies
            // the text back up to its first null. For that reason groupName needs a capacity of at
            // least size characters.
            Check(rprGLTF_GetParentGroupFromShape(shape, size, groupName, size_ret));
        }

        public static void GLTF_GetParentGroupFromCamera(IntPtr camera, UIntPtr size, System.Text.StringBuilder groupName, IntPtr size_ret)
        {
            Check(rprGLTF_GetParentGroupFromCamera(camera, size, groupName, size_ret));
        }

        public static void GLTF_GetParentGroupFromGroup(string groupChild, UIntPtr size, System.Text.StringBuilder groupName, IntPtr size_ret)
        {
            // groupChild goes in as an ANSI string, and the answer comes back through groupName
            // and size_ret as in the shape and camera variants.
            Check(rprGLTF_GetParentGroupFromGroup(groupChild, size, groupName, size_ret));
        }

        public static void GLTF_ReleaseImportedData()
        {
            // It takes no arguments, so it acts on the one set of imported lists the native
            // library holds, not on a list passed in.
            Check(rprGLTF_ReleaseImportedData());
        }

        /// <summary>
        /// The result is not checked, so callers must handle a zero pointer themselves.
        /// </summary>
        public static IntPtr GLTF_GetAnimation(Int32 animIndex)
        {
            // animIndex is passed straight through with no range check, so negative or
            // out-of-range indices are left to the native side.
            return rprGLTF_GetAnimation(animIndex);
        }

        public static void GLTF_AddAnimation(IntPtr anim)
        {
            // Unlike GLTF_GetAnimation, this wrapper routes its status through Check, and anim is
            // passed as an opaque pointer.
            Check(rprGLTF_AddAnimation(anim));
        }
    }
}
