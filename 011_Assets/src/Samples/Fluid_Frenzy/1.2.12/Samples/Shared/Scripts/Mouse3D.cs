/*
 * Turns the mouse or first touch position into a world-space point by reading scene depth on the
 * GPU and reading the result back. Init runs automatically on load and picks one of two paths: a
 * compute shader writing into a one-element buffer, or a raster blit into a 1x1 float texture.
 * Each frame the main camera's URP renderer gets Mouse3DPassURP, whose ComputeMousePos records the
 * GPU work plus an async readback. AsyncReadBackComplete then unprojects the result into position
 * and delta. A delegate added to the player loop's Update calls Destroy once the application is no
 * longer playing, which unhooks everything again.
 */
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using UnityEngine.LowLevel;
using UnityEngine.PlayerLoop;

using Unity.Collections;
using System;

namespace FluidFrenzy.Samples
{
    /// <summary>
    /// Used to calculate the world position from mouse position down a raycast.
    /// </summary>
    public class Mouse3D
    {
        public static Vector3 position { get; private set; }
        public static Vector3 delta { get; private set; }

        /// <summary>
        /// Initialize the readback infrastructure for the mouse3D vector.
        /// </summary>
        [RuntimeInitializeOnLoadMethod]
        public static void Init ()
        {
            if (SystemInfo.supportsComputeShaders)
            {
                depthToWorldCS = Resources.Load("DepthToWorld") as ComputeShader;
                // One element of 16 bytes holds a single float4, which is the same size the
                // readback in ComputeMousePos requests.
                buffer = new ComputeBuffer(1, 4 * 4);
                depthToWorldKernelHandle = depthToWorldCS.FindKernel("CSMain");
            }
            else
            {
                depthToWorldMaterial = new Material(Shader.Find("Hidden/FluidFrenzy/DepthToWorldRaster"));
                // The 1x1 ARGBFloat target also holds a single float4, so both paths feed the same
                // readback callback.
                depthReadRT = new RenderTexture(1, 1, 0, RenderTextureFormat.ARGBFloat);
                depthReadRT.Create();

                Debug.LogWarning ("Mouse3D: Compute shader not supported, falling back to rasterize readback");
            }

            // Persistent allocation keeps this alive across frames, because every readback copies
            // into it until Destroy disposes it.
            readbackArray = new NativeArray<Vector4>(1, Allocator.Persistent, NativeArrayOptions.ClearMemory);

            mouse3DPass = new Mouse3DPassURP();
            RenderPipelineManager.beginCameraRendering += OnBeginCameraRendering;

            StartLoop();
        }

        /// <summary>
        /// Disposes of this object.
        /// </summary>
        public static void Destroy()
        {
            RenderPipelineManager.beginCameraRendering -= OnBeginCameraRendering;

            mouse3DPass.Dispose();

            StopLoop();

            buffer.Dispose();

            readbackArray.Dispose();
        }

        /// <summary>
        /// A single delegate instance is reused by every readback request.
        /// </summary>
        static Action<AsyncGPUReadbackRequest> onReadbackComplete = AsyncReadBackComplete;

        static int depthToWorldKernelHandle = 0;

        static Vector3? lastPosition = null;
        static ComputeShader depthToWorldCS;
        static ComputeBuffer buffer;
        static NativeArray<Vector4> readbackArray;

        static Material depthToWorldMaterial;
        static RenderTexture depthReadRT;

        static Mouse3DPassURP mouse3DPass;

        static void AsyncReadBackComplete(AsyncGPUReadbackRequest request)
        {
            if (request.hasError)
                return;

            // Stops a late readback from writing into the array after Destroy has disposed it.
            if (!readbackArray.IsCreated)
                return;

            lastPosition = position;

            var data = request.GetData<Vector4>(0);
            data.CopyTo(readbackArray);

            // The readback holds the screen pixel in x,y and the depth in z. For example, on a
            // 1920x1080 screen pixel (960,540) becomes (0.5,0.5) after the divide and (0,0) in
            // clip space after the scale and shift.
            Vector2 sv = new Vector2(readbackArray[0].x, readbackArray[0].y);
            sv /= new Vector2(Screen.width, Screen.height);
            sv = sv * 2 - Vector2.one;
            Vector4 sp = new Vector4(sv.x, sv.y, readbackArray[0].z, 1.0f);
            // Inverting projection times view maps clip space back to world space. The divide by w
            // afterwards undoes the perspective.
            Matrix4x4 p = GL.GetGPUProjectionMatrix(Camera.main.projectionMatrix, false) * Camera.main.worldToCameraMatrix;
            p = p.inverse;
            var vs = p * sp;
            var pos = (Vector3)(vs / vs.w);
            position = pos;

            delta = position - (lastPosition.HasValue ? lastPosition.Value : position);
        }

        static void StartLoop()
        {
            var playerLoop = PlayerLoop.GetCurrentPlayerLoop();

            InsertCustomLoopBeforeUpdate(playerLoop.subSystemList);

            // The edited loop is a copy, so it only takes effect once it is set back.
            PlayerLoop.SetPlayerLoop(playerLoop);
        }

        static void StopLoop()
        {
            var playerLoop = PlayerLoop.GetCurrentPlayerLoop();

            RemoveCustomLoop(playerLoop.subSystemList);

            PlayerLoop.SetPlayerLoop(playerLoop);
        }

        static void CustomUpdateFunction ()
        {
            if (!Application.isPlaying)
            {
                Mouse3D.Destroy();
                return;
            }
        }

        /// <summary>
        /// Called before camera executes and calls the Mouse3DPass.
        /// </summary>
        static void OnBeginCameraRendering(ScriptableRenderContext context, Camera camera)
        {
            // Only the main camera enqueues the pass, so other cameras don't trigger extra
            // dispatches or readbacks.
            if (camera != Camera.main)
                return;

            camera.GetUniversalAdditionalCameraData().scriptableRenderer.EnqueuePass(mouse3DPass);
        }

        internal static void ComputeMousePos(CommandBuffer commandBuffer)
        {
            Vector2 screenPos = Input.mousePosition;
            // When any touch is active, the first touch replaces the mouse position.
            if (Input.touchCount > 0)
                screenPos = Input.touches[0].position;

            if (SystemInfo.supportsComputeShaders)
            {
                commandBuffer.SetComputeBufferParam(depthToWorldCS, depthToWorldKernelHandle, Shader.PropertyToID("_Buffer"), buffer);
                commandBuffer.SetComputeVectorParam(depthToWorldCS, Shader.PropertyToID("_ScreenPos"), screenPos);
                commandBuffer.DispatchCompute(depthToWorldCS, depthToWorldKernelHandle, 1, 1, 1);
                commandBuffer.RequestAsyncReadback(buffer, (int)(4 * 4), 0, onReadbackComplete);
            }
            else
            {
                commandBuffer.SetGlobalVector(Shader.PropertyToID("_ScreenPos"), screenPos);
                commandBuffer.Blit(null, depthReadRT, depthToWorldMaterial);
                commandBuffer.RequestAsyncReadback (depthReadRT, 0, onReadbackComplete);
            }
        }

        static void InsertCustomLoopBeforeUpdate(PlayerLoopSystem[] loopList)
        {
            for (int i = 0; i < loopList.Length; i++)
            {
                if (loopList[i].type == typeof(UnityEngine.PlayerLoop.Update))
                {
                    // Adds to the top-level Update system's delegate, so CustomUpdateFunction runs
                    // in every Update phase while play continues.
                    loopList[i].updateDelegate += CustomUpdateFunction;
                }
            }
        }

        static void RemoveCustomLoop(PlayerLoopSystem[] loopList)
        {
            for (int i = 0; i < loopList.Length; i++)
            {
                if (loopList[i].type == typeof(UnityEngine.PlayerLoop.Update))
                {
                    loopList[i].updateDelegate -= CustomUpdateFunction;
                }
            }
        }
    }
}
