/*
 * Builds a plain-text diagnostic report about the plugin's runtime state and the surrounding Unity
 * scene, then writes it to the plugin folder. WriteDump writes a begin marker and runs nine
 * lettered sections through AppendSection, which isolates each one so that a failing section
 * leaves an [ERROR] line while the rest still run. It then closes with an end marker, even after a
 * top-level error. Sections read either the CloudShadowsRuntimeSnapshot passed in or live Unity
 * objects found through Resources.FindObjectsOfTypeAll, filtered by keyword, by scene and by fixed
 * limits. Most helpers catch their own exceptions and return placeholder text, so a broken object
 * costs one line rather than the whole dump. The finished text goes to a fixed file and to a
 * timestamped copy, and older timestamped copies are pruned down to a set count.
 */
using System.Linq;

namespace CloudShadows
{
    internal static class CloudShadowsDiagnostics
    {
        /// <summary>
        /// The two markers bracket the report. The end marker is appended in a finally block, so a
        /// dump that starts always contains both markers, even after a top-level error.
        /// </summary>
        private const string BeginMarker = "===== VALHEIM VISUAL ENHANCED DEBUG BEGIN =====";
        private const string EndMarker = "===== VALHEIM VISUAL ENHANCED DEBUG END =====";
        /// <summary>
        /// Caps on how many entries a section lists. The camera, light, object, shader and material
        /// totals are still reported in full; only the listing stops at the cap.
        /// RendererSampleLimit bounds how many renderers are inspected at all, and
        /// RendererDetailLimit bounds how many of those get a detail line.
        /// </summary>
        private const int CameraLimit = 10;
        private const int LightLimit = 20;
        private const int ObjectLimit = 150;
        private const int ShaderLimit = 200;
        private const int MaterialLimit = 200;
        private const int RendererSampleLimit = 200;
        private const int RendererDetailLimit = 30;
        /// <summary>
        /// The number of timestamped dump files kept after each write; PruneTimestampedDumps
        /// deletes the oldest ones beyond this count.
        /// </summary>
        private const int TimestampedDumpRetention = 12;

        /// <summary>
        /// ContainsKeyword matches these as case-insensitive substrings of a GameObject name. So
        /// "env" also catches a name containing "Environment", and "sun" catches "SunLight".
        /// </summary>
        private static readonly string[] ObjectKeywords =
        {
            "cloud", "sky", "sun", "fog", "weather", "env", "atmosphere",
            "shadow", "terrain", "landscape", "ground"
        };

        /// <summary>
        /// Shader names are matched the same way. The material list below is this list plus
        /// "landscape", so the shader and material sections can select different names.
        /// </summary>
        private static readonly string[] ShaderKeywords =
        {
            "terrain", "sky", "cloud", "shadow", "nature", "grass", "rock",
            "water", "fog", "sun", "environment", "atmosphere"
        };

        private static readonly string[] MaterialKeywords =
        {
            "terrain", "sky", "cloud", "shadow", "nature", "grass", "rock",
            "water", "fog", "sun", "environment", "atmosphere", "landscape"
        };

        /// <summary>
        /// Builds the whole report in memory before touching the disk, so section failures end up
        /// as text inside the file instead of stopping the write. runtimeSnapshot may be null, in
        /// which case section B prints a placeholder. Exceptions raised inside either try block are
        /// caught and go into the report text or through the logger.
        /// </summary>
        internal static void WriteDump(
            BepInEx.Logging.ManualLogSource logger,
            string pluginDirectory,
            CloudShadowsRuntimeSnapshot runtimeSnapshot)
        {
            // Starts with 64 KiB of capacity; the builder grows past that if the report is larger.
            var dump = new System.Text.StringBuilder(64 * 1024);

            dump.AppendLine(BeginMarker);
            try
            {
                // Sections run in this fixed lettered order, each with its own try/catch in
                // AppendSection. Section B is wrapped in a lambda because AppendRuntimeState also
                // needs the snapshot.
                AppendSection(dump, "A. General information", AppendGeneralInformation);
                AppendSection(dump, "B. Valheim Visual Enhanced runtime", section =>
                    AppendRuntimeState(section, runtimeSnapshot));
                AppendSection(dump, "C. Cameras", AppendCameras);
                AppendSection(dump, "D. RenderSettings", AppendRenderSettings);
                AppendSection(dump, "E. Lights", AppendLights);
                AppendSection(dump, "F. Related objects", AppendRelatedObjects);
                AppendSection(dump, "G. Shaders", AppendShaders);
                AppendSection(dump, "H. Materials", AppendMaterials);
                AppendSection(dump, "I. Renderers in active scene", AppendRenderers);
            }
            catch (System.Exception exception)
            {
                // Reached only if something outside AppendSection throws, since each section
                // already catches its own errors; the error becomes a line in the report.
                AppendException(dump, "Unexpected top-level diagnostic error", exception);
            }
            finally
            {
                // Placed in finally so the end marker is appended on both the normal path and the
                // error path.
                dump.AppendLine(EndMarker);
            }

            string contents = dump.ToString();

            try
            {
                // A missing directory is turned into an exception, so the catch below logs it and
                // no file is written.
                if (string.IsNullOrWhiteSpace(pluginDirectory))
                    throw new System.InvalidOperationException("The plugin directory could not be determined");

                // CreateDirectory does nothing when the folder already exists, so this only has an
                // effect the first time.
                System.IO.Directory.CreateDirectory(pluginDirectory);
                string outputPath = System.IO.Path.Combine(pluginDirectory, "debug_output.txt");
                // debug_output.txt is overwritten on each dump. UTF8Encoding(false) writes UTF-8
                // without a byte-order mark.
                System.IO.File.WriteAllText(outputPath, contents, new System.Text.UTF8Encoding(false));
                logger.LogInfo("Valheim Visual Enhanced debug dump written to: " + outputPath);

                // Timestamped copies let users compare state over time. They are retained only within
                // this plugin folder; unrelated files are never removed by the retention sweep below.
                string timestampedPath = System.IO.Path.Combine(
                    pluginDirectory,
                    "debug_output_" + System.DateTime.UtcNow.ToString("yyyyMMdd'T'HHmmss'Z'") + ".txt");
                // The stamp has one-second resolution. Two dumps within the same UTC second
                // therefore resolve to the same path, and the later one overwrites the earlier
                // copy.
                System.IO.File.WriteAllText(timestampedPath, contents, new System.Text.UTF8Encoding(false));
                logger.LogInfo("Valheim Visual Enhanced debug dump also written to: " + timestampedPath);

                // Pruning runs only after the new copy exists, so the newest dump counts toward
                // the retained number.
                PruneTimestampedDumps(pluginDirectory, logger);
            }
            catch (System.Exception exception)
            {
                // A failure at any step above skips the steps after it. A failure after the first
                // write leaves debug_output.txt in place.
                TryLogError(logger, "Could not write Valheim Visual Enhanced debug_output.txt", exception);
            }
        }

        /// <summary>
        /// Deletes the oldest timestamped dumps so that at most TimestampedDumpRetention remain.
        /// Any exception is logged and ends the sweep, so files after the failing one stay.
        /// </summary>
        private static void PruneTimestampedDumps(string pluginDirectory, BepInEx.Logging.ManualLogSource logger)
        {
            try
            {
                // The pattern requires both the underscore and the trailing Z. It matches the
                // timestamped copies but not debug_output.txt itself.
                string[] dumps = System.IO.Directory.GetFiles(pluginDirectory, "debug_output_*Z.txt");
                if (dumps.Length <= TimestampedDumpRetention)
                    return;

                // ISO 8601 UTC timestamps sort lexically in chronological order.
                System.Array.Sort(dumps, System.StringComparer.Ordinal);
                // Example: 15 matching files with a retention of 12 gives an excess of 3, so the
                // first three in ordinal order, which carry the oldest stamps, are deleted.
                int excess = dumps.Length - TimestampedDumpRetention;
                for (int i = 0; i < excess; i++)
                    System.IO.File.Delete(dumps[i]);
            }
            catch (System.Exception exception)
            {
                TryLogError(logger, "Could not prune old Valheim Visual Enhanced timestamped dumps", exception);
            }
        }

        /// <summary>
        /// Writes a blank line and a "--- title ---" header, then runs the section body against the
        /// same builder. If the body throws, whatever it appended before the throw stays, and an
        /// [ERROR] line naming the section follows it.
        /// </summary>
        private static void AppendSection(
            System.Text.StringBuilder dump,
            string title,
            System.Action<System.Text.StringBuilder> appendSection)
        {
            dump.AppendLine();
            dump.AppendLine("--- " + title + " ---");

            try
            {
                appendSection(dump);
            }
            catch (System.Exception exception)
            {
                AppendException(dump, "Section " + title + " failed", exception);
            }
        }

        /// <summary>
        /// Each value goes through AppendSafeValue, so one unreadable property yields a single
        /// error line and the remaining values still print. Camera.main is read once into a local.
        /// The per-property lines run only when that local is non-null, so the lambdas never
        /// dereference a missing camera.
        /// </summary>
        private static void AppendGeneralInformation(System.Text.StringBuilder dump)
        {
            // The round-trip format "O" writes local time with its UTC offset, unlike the UTC
            // stamp in the timestamped file name.
            AppendSafeValue(dump, "Current time", () => System.DateTime.Now.ToString("O"));
            AppendSafeValue(dump, "Application version", () => UnityEngine.Application.version);
            AppendSafeValue(dump, "Unity version", () => UnityEngine.Application.unityVersion);
            AppendSafeValue(dump, "Graphics API", () => UnityEngine.SystemInfo.graphicsDeviceType);
            AppendSafeValue(dump, "Graphics device version", () => UnityEngine.SystemInfo.graphicsDeviceVersion);
            AppendSafeValue(dump, "Active scene", () =>
                FormatScene(UnityEngine.SceneManagement.SceneManager.GetActiveScene()));

            UnityEngine.Camera mainCamera = null;
            try
            {
                mainCamera = UnityEngine.Camera.main;
                dump.AppendLine("Camera.main exists: " + (mainCamera != null));
            }
            catch (System.Exception exception)
            {
                AppendException(dump, "Camera.main lookup failed", exception);
            }

            if (mainCamera == null)
                return;

            AppendSafeValue(dump, "Main camera name", () => mainCamera.name);
            AppendSafeValue(dump, "Main camera position", () => mainCamera.transform.position);
            AppendSafeValue(dump, "Main camera rotation (Euler)", () => mainCamera.transform.rotation.eulerAngles);
            AppendSafeValue(dump, "Main camera fieldOfView", () => mainCamera.fieldOfView);
            AppendSafeValue(dump, "Main camera nearClipPlane", () => mainCamera.nearClipPlane);
            AppendSafeValue(dump, "Main camera farClipPlane", () => mainCamera.farClipPlane);
            AppendSafeValue(dump, "Main camera clearFlags", () => mainCamera.clearFlags);
            AppendSafeValue(dump, "Main camera has targetTexture", () => mainCamera.targetTexture != null);
            AppendSafeValue(dump, "Main camera targetTexture", () => GetObjectName(mainCamera.targetTexture));
            AppendSafeValue(dump, "Main camera cullingMask", () => FormatMask(mainCamera.cullingMask));
            AppendSafeValue(dump, "Main camera cameraType", () => mainCamera.cameraType);
            AppendSafeValue(dump, "Main camera renderingPath", () => mainCamera.renderingPath);
            AppendSafeValue(dump, "Main camera actualRenderingPath", () => mainCamera.actualRenderingPath);
            AppendSafeValue(dump, "Main camera depthTextureMode", () => mainCamera.depthTextureMode);
            AppendSafeValue(dump, "Main camera allowHDR", () => mainCamera.allowHDR);
            // Width and height are joined into one value such as "1920x1080".
            AppendSafeValue(dump, "Main camera pixel size", () =>
                mainCamera.pixelWidth + "x" + mainCamera.pixelHeight);
            AppendSafeValue(dump, "Main camera commandBufferCount", () => mainCamera.commandBufferCount);
        }

        /// <summary>
        /// Prints the runtime snapshot field by field. The nested snapshots (winter season,
        /// environment palette, each firefly set, renderer) are optional, and a null one gets a
        /// placeholder line. Floats use the "R" round-trip format, so the printed values parse back
        /// to the same float.
        /// </summary>
        private static void AppendRuntimeState(System.Text.StringBuilder dump, CloudShadowsRuntimeSnapshot snapshot)
        {
            if (snapshot == null)
            {
                dump.AppendLine("<runtime controller unavailable>");
                return;
            }

            dump.AppendLine("World ready: " + snapshot.WorldReady);
            dump.AppendLine("Enabled: " + snapshot.Enabled);
            dump.AppendLine("Debug mask view: " + snapshot.DebugMaskView);
            dump.AppendLine("Visibility target: " + snapshot.VisibilityTarget);
            dump.AppendLine("Night: " + snapshot.IsNight);
            // SunDownwardAmount may hold NaN or infinity, so it goes through FormatOptionalValue
            // rather than ToString("R"). The next line converts the same value to degrees.
            dump.AppendLine("Sun downward component: " + FormatOptionalValue(snapshot.SunDownwardAmount));
            dump.AppendLine("Sun elevation: " + FormatSunElevationDegrees(snapshot.SunDownwardAmount));
            dump.AppendLine("Auto-fade cloud shadows at low sun: " + snapshot.AutoFadeAtLowSun);
            dump.AppendLine("Wet weather: " + snapshot.IsWetWeather);
            dump.AppendLine("Auto-disable cloud shadows in rain: " + snapshot.AutoDisableInRain);
            dump.AppendLine("Snowing: " + snapshot.IsSnowing);
            dump.AppendLine("Snow buildup: " + snapshot.SnowBuildup.ToString("R"));
            dump.AppendLine("Current environment: " + (snapshot.CurrentEnvironmentName ?? "<none>"));
            dump.AppendLine("Auto-disable cloud shadows in snow: " + snapshot.AutoDisableInSnow);
            dump.AppendLine("Winter season: " + snapshot.IsWinterSeason);
            dump.AppendLine("Winter cloud shadow strength: " + snapshot.WinterCloudShadowStrength.ToString("R"));
            dump.AppendLine("Effective winter strength scale: " + snapshot.WinterStrengthScale.ToString("R"));

            WinterSeasonSnapshot season = snapshot.WinterSeason;
            if (season != null)
            {
                dump.AppendLine("Seasonality loaded: " + season.SeasonalityLoaded);
                dump.AppendLine("Seasonality winter global key: " + season.SeasonalityWinter);
                dump.AppendLine("Seasons loaded: " + season.SeasonsLoaded);
                dump.AppendLine("Seasons current season: " + (season.SeasonsCurrentSeason ?? "<none>"));
                dump.AppendLine("Seasons winter: " + season.SeasonsWinter);
            }
            else
            {
                dump.AppendLine("Season compatibility: <unavailable>");
            }

            dump.AppendLine("Cloud-shadow excluded biome: " + snapshot.IsCloudShadowExcludedBiome);

            dump.AppendLine("Auto-disable cloud shadows in Mistlands and Ashlands: "
                + snapshot.AutoDisableInMistlandsAndAshlands);

            dump.AppendLine("Under roof: " + snapshot.IsUnderRoof);
            dump.AppendLine("Effect fade: " + snapshot.EffectFade.ToString("R"));
            dump.AppendLine("Caustics visibility target: " + snapshot.CausticsVisibilityTarget);
            dump.AppendLine("Caustics fade: " + snapshot.CausticsFade.ToString("R"));
            dump.AppendLine("Caustics phase: " + snapshot.CausticsPhase.ToString("R"));
            dump.AppendLine("Cloud render requested: " + snapshot.CloudRenderRequested);
            dump.AppendLine("Full-screen post pass requested: " + snapshot.PostEffectRequested);
            dump.AppendLine("Render requested: " + snapshot.RenderRequested);
            dump.AppendLine("Camera.onPreRender subscribed: " + snapshot.PreRenderSubscribed);
            dump.AppendLine("Settings revision: " + snapshot.SettingsRevision);
            dump.AppendLine("Target wind direction: " + snapshot.TargetWindDirection);
            dump.AppendLine("Target wind speed: " + snapshot.TargetWindSpeed.ToString("R"));
            dump.AppendLine("Target wind intensity: " + snapshot.TargetWindIntensity.ToString("R"));
            dump.AppendLine("Smoothed wind speed: " + snapshot.SmoothedWindSpeed.ToString("R"));
            dump.AppendLine("Cloud-shadow advection direction: " + snapshot.CloudShadowAdvectionDirection);
            dump.AppendLine("Smoothed caustics wind direction: " + snapshot.SmoothedCausticsWindDirection);
            dump.AppendLine("Smoothed caustics wind intensity: " +
                snapshot.SmoothedCausticsWindIntensity.ToString("R"));
            dump.AppendLine("Cloud offset: " + snapshot.CloudOffset);
            dump.AppendLine("Cloud offset magnitude: " + snapshot.CloudOffset.magnitude.ToString("R"));
            dump.AppendLine("Caustics wind offsets (A.xy, B.zw): " + snapshot.CausticsWindOffsets);

            EnvironmentPaletteSnapshot palette = snapshot.EnvironmentPalette;
            if (palette == null)
            {
                dump.AppendLine("Enhanced Environment palette: <unavailable>");
            }
            else
            {
                dump.AppendLine("Enhanced Environment palette Harmony patch installed: " +
                    palette.PatchInstalled);
                dump.AppendLine("Enhanced Environment palette enabled: " + palette.Enabled);
                dump.AppendLine("Enhanced Environment palette strength: " + palette.Strength.ToString("R"));
                dump.AppendLine("Enhanced Environment palette preset: " + palette.Preset);
                dump.AppendLine("Enhanced Environment palette overrides sun angle: " +
                    palette.OverrideSunAngle);
                dump.AppendLine("Enhanced Environment palette sun angle: " + palette.SunAngle.ToString("R"));
                dump.AppendLine("Enhanced Environment palette last environment: " +
                    (palette.LastEnvironmentName ?? "<none>"));
            }

            MeadowsFirefliesSnapshot fireflies = snapshot.MeadowsFireflies;
            if (fireflies == null)
            {
                dump.AppendLine("Meadows fireflies: <unavailable>");
            }
            else
            {
                dump.AppendLine("Meadows fireflies resources ready: " + fireflies.ResourcesReady);
                dump.AppendLine("Meadows fireflies active: " + fireflies.Active);
                dump.AppendLine("Meadows fireflies enabled: " + fireflies.Enabled);
                dump.AppendLine("Meadows fireflies particle count: " + fireflies.ParticleCount);
                dump.AppendLine("Meadows fireflies radius meters: " + fireflies.RadiusMeters.ToString("R"));
                dump.AppendLine("Meadows fireflies brightness: " + fireflies.Brightness.ToString("R"));
                dump.AppendLine("Meadows fireflies sprite mode: " + fireflies.Sprite);
                dump.AppendLine("Meadows fireflies sprite in use (name, size, format, filtering): " +
                    (fireflies.SpriteDescription ?? "<none>"));
                dump.AppendLine("Meadows fireflies native particle shader: " +
                    (fireflies.NativeShaderName ?? "<none>"));
                dump.AppendLine("Meadows fireflies sprite scale: " + fireflies.SpriteScale.ToString("R"));
                dump.AppendLine("Meadows fireflies sprite size meters: " +
                    fireflies.StartSizeMinimumMeters.ToString("R") + " to " +
                    fireflies.StartSizeMaximumMeters.ToString("R"));
                dump.AppendLine("Meadows fireflies tint (a constant change is only verifiable " +
                    "here): " + fireflies.Tint);
                dump.AppendLine("Meadows fireflies auto-disable under roof: " +
                    fireflies.AutoDisableUnderRoof);
                dump.AppendLine("Meadows fireflies wet weather: " + fireflies.WetWeather);
                dump.AppendLine("Meadows fireflies state reason: " + fireflies.StateReason);
            }

            PlainsFirefliesSnapshot plainsFireflies = snapshot.PlainsFireflies;
            if (plainsFireflies == null)
            {
                dump.AppendLine("Plains fireflies: <unavailable>");
            }
            else
            {
                dump.AppendLine("Plains fireflies resources ready: " + plainsFireflies.ResourcesReady);
                dump.AppendLine("Plains fireflies active: " + plainsFireflies.Active);
                dump.AppendLine("Plains fireflies enabled: " + plainsFireflies.Enabled);
                dump.AppendLine("Plains fireflies particle count: " + plainsFireflies.ParticleCount);
                dump.AppendLine("Plains fireflies placed particles (0 with an active swarm means " +
                    "every spawn point was rejected as sheltered): " +
                    plainsFireflies.PlacedParticleCount);
                dump.AppendLine("Plains fireflies swarm count: " + plainsFireflies.SwarmCount);
                dump.AppendLine("Plains fireflies radius meters: " +
                    plainsFireflies.RadiusMeters.ToString("R"));
                dump.AppendLine("Plains fireflies brightness: " + plainsFireflies.Brightness.ToString("R"));
                dump.AppendLine("Plains fireflies sprite mode: " + plainsFireflies.Sprite);
                dump.AppendLine("Plains fireflies sprite in use (name, size, format, filtering): " +
                    (plainsFireflies.SpriteDescription ?? "<none>"));
                dump.AppendLine("Plains fireflies native particle shader: " +
                    (plainsFireflies.NativeShaderName ?? "<none>"));
                dump.AppendLine("Plains fireflies sprite scale: " +
                    plainsFireflies.SpriteScale.ToString("R"));
                dump.AppendLine("Plains fireflies sprite size meters: " +
                    plainsFireflies.StartSizeMinimumMeters.ToString("R") + " to " +
                    plainsFireflies.StartSizeMaximumMeters.ToString("R"));
                dump.AppendLine("Plains fireflies tint: " + plainsFireflies.Tint);
                dump.AppendLine("Plains fireflies auto-disable under roof (shared with Meadows): " +
                    plainsFireflies.AutoDisableUnderRoof);
                dump.AppendLine("Plains fireflies wet weather: " + plainsFireflies.WetWeather);
                dump.AppendLine("Plains fireflies state reason: " + plainsFireflies.StateReason);
            }

            // A null renderer ends the method here, so the cloud-shadow mask lines, which come
            // from renderer.DirectionalCookie, are not written either.
            CloudShadowsRendererSnapshot renderer = snapshot.Renderer;
            if (renderer == null)
            {
                dump.AppendLine("Renderer: <unavailable>");
                return;
            }

            dump.AppendLine("Renderer resources ready: " + renderer.ResourcesReady);
            dump.AppendLine("Bundle path: " + renderer.BundlePath);
            dump.AppendLine("Bundle asset count: " + renderer.BundleAssetCount);
            dump.AppendLine("Shader: " + renderer.ShaderName);
            dump.AppendLine("Runtime material: " + renderer.MaterialName);
            dump.AppendLine("Caustics texture: " + renderer.CausticsTextureName);
            dump.AppendLine("Caustics texture size: " + renderer.CausticsTextureSize);
            dump.AppendLine("Caustics light color: " + renderer.CausticsLightColor);
            dump.AppendLine("Caustics light intensity: " + renderer.CausticsLightIntensity.ToString("R"));
            dump.AppendLine("Caustics sun response: " + renderer.CausticsSunResponse.ToString("R"));
            dump.AppendLine("Caustics enabled setting: " + renderer.CausticsEnabled);
            dump.AppendLine("Caustics intensity setting: " + renderer.CausticsIntensity.ToString("R"));
            // This value is derived here rather than read from the snapshot: the intensity setting
            // times the controller's current fade. For example, 0.8 × 0.5 gives 0.4, and a fade of
            // 0 gives 0.
            dump.AppendLine("Caustics effective strength: " +
                (renderer.CausticsIntensity * snapshot.CausticsFade).ToString("R"));
            dump.AppendLine("Caustics pattern size meters setting: " +
                renderer.CausticsPatternSizeMeters.ToString("R"));
            dump.AppendLine("Caustics animation speed setting: " +
                renderer.CausticsAnimationSpeed.ToString("R"));
            dump.AppendLine("Caustics flowing motion setting: " + renderer.CausticsFlowingMotion);
            dump.AppendLine("Caustics maximum depth meters setting: " +
                renderer.CausticsMaximumDepthMeters.ToString("R"));
            dump.AppendLine("Caustics draw distance meters setting: " +
                renderer.CausticsDrawDistanceMeters.ToString("R"));
            // Computed by the ordered checks in GetCausticsStateReason; the first condition that
            // matches is the one shown.
            dump.AppendLine("Caustics state reason: " + GetCausticsStateReason(snapshot, renderer));
            dump.AppendLine("Caustics surface visible in view: " + snapshot.CausticsSurfaceVisible);
            // This may be NaN or positive infinity, which FormatOptionalValue prints as labels
            // instead of numbers.
            dump.AppendLine("Metres to the water plane along the lowest view ray: " +
                FormatOptionalValue(snapshot.CausticsMetresToWaterPlane));
            dump.AppendLine("Full-screen post buffer attached: " + renderer.CommandBufferAttached);
            dump.AppendLine("Attached camera: " + renderer.CameraName);
            dump.AppendLine("Attached camera actual rendering path: " + renderer.CameraRenderingPath);
            dump.AppendLine("Attached camera HDR: " + renderer.CameraAllowHdr);
            dump.AppendLine("Depth source: " + renderer.DepthSource);
            dump.AppendLine("Original depth mode: " + renderer.OriginalDepthMode);
            dump.AppendLine("Applied depth mode: " + renderer.AppliedDepthMode);
            dump.AppendLine("Current depth mode: " + renderer.CurrentDepthMode);
            dump.AppendLine("Depth mode changed by Valheim Visual Enhanced: " + renderer.DepthModeWasChanged);
            dump.AppendLine("Camera commandBufferCount: " + renderer.CameraCommandBufferCount);
            dump.AppendLine("Last water level: " + renderer.LastWaterLevel.ToString("R"));
            dump.AppendLine("Applied caustics settings revision: " + renderer.AppliedCausticsRevision);
            dump.AppendLine("Disposal pending: " + renderer.DisposalPending);
            // The outer snapshot is passed along so the cookie section can build its visibility
            // reason from runtime flags as well as cookie state.
            AppendDirectionalCookieState(dump, snapshot, renderer.DirectionalCookie);
        }

        /// <summary>
        /// Prints the cloud-shadow mask snapshot; a null cookie yields one placeholder line. The
        /// last line combines runtime and cookie state through GetCloudShadowStateReason, and falls
        /// back to a placeholder when runtime is null.
        /// </summary>
        private static void AppendDirectionalCookieState(
            System.Text.StringBuilder dump,
            CloudShadowsRuntimeSnapshot runtime,
            CloudShadowsDirectionalCookieSnapshot cookie)
        {
            if (cookie == null)
            {
                dump.AppendLine("Cloud shadow mask: <unavailable>");
                return;
            }

            dump.AppendLine("Cloud shadow mask resources ready: " + cookie.ResourcesReady);
            dump.AppendLine("Cloud shadow mask available: " + cookie.MaskAvailable);
            dump.AppendLine("Cloud shadow lighting available: " + cookie.LightingAvailable);
            dump.AppendLine("Cloud shadow generation buffer attached (AfterGBuffer): " +
                cookie.GenerationBufferAttached);
            dump.AppendLine("Cloud shadow screen-space buffer attached (AfterScreenspaceMask): " +
                cookie.ScreenSpaceBufferAttached);
            dump.AppendLine("Cloud shadow camera: " + cookie.CameraName);
            dump.AppendLine("Cloud shadow camera actual rendering path: " + cookie.CameraRenderingPath);
            dump.AppendLine("Cloud shadow directional light: " + cookie.LightName);
            dump.AppendLine("Cloud shadow directional light type: " + cookie.LightType);
            dump.AppendLine("Cloud shadow directional light shadows: " + cookie.LightShadows);
            dump.AppendLine("Cloud shadow mask texture: " + cookie.TextureName);
            dump.AppendLine("Cloud shadow mask texture size: " + cookie.TextureSize);
            dump.AppendLine("Cloud shadow mask texture format: " + cookie.TextureFormat);
            // HorizonFade and the cookie's sun component may hold NaN or infinity sentinels, hence
            // FormatOptionalValue.
            dump.AppendLine("Cloud mask horizon fade: " + FormatOptionalValue(cookie.HorizonFade));
            dump.AppendLine("Cloud mask sun downward component: " +
                FormatOptionalValue(cookie.SunDownwardAmount));
            dump.AppendLine("Applied cloud settings revision: " + cookie.AppliedCloudsRevision);
            dump.AppendLine("Cloud shadow state reason: " + cookie.StateReason);
            dump.AppendLine("Cloud shadow visibility reason: " + (runtime == null
                ? "<runtime unavailable>"
                : GetCloudShadowStateReason(runtime, cookie)));
        }

        /// <summary>
        /// Returns the first reason, in a fixed priority order, why cloud shadows would be dimmed
        /// or absent, or "active" when no reason applies. Most auto-disable checks fire only when
        /// both the condition and its setting are true; for example, night with AutoDisableAtNight
        /// false passes on to the next check. Moving a check changes which reason users see when
        /// several apply at once.
        /// </summary>
        private static string GetCloudShadowStateReason(
            CloudShadowsRuntimeSnapshot runtime,
            CloudShadowsDirectionalCookieSnapshot cookie)
        {
            if (!runtime.WorldReady)
                return "world is not ready";

            if (!runtime.Enabled)
                return "disabled by General.Enabled";

            if (runtime.DebugMaskView)
                return "showing the raw cloud mask instead of lighting";

            if (runtime.IsNight && runtime.AutoDisableAtNight)
                return "disabled at night";

            if (runtime.IsWetWeather && runtime.AutoDisableInRain)
                return "disabled in rain or a wet storm";

            if (runtime.IsSnowing && runtime.AutoDisableInSnow)
                return "disabled while snow is accumulating";

            if (runtime.IsCloudShadowExcludedBiome && runtime.AutoDisableInMistlandsAndAshlands)
                return "disabled in the Mistlands or Ashlands";

            if (runtime.IsUnderRoof && runtime.AutoDisableUnderRoof)
                return "disabled under a roof or in a cave";

            // Reached only when none of the named disable conditions above applies, so a false
            // target is reported as a transition rather than as a specific cause.
            if (!runtime.VisibilityTarget)
                return "inactive while controller conditions are changing";

            // The 0.001 threshold treats a fade that is effectively zero as still fading in. A
            // fade of 0.0005 reports this line; a fade of 0.002 passes on.
            if (runtime.EffectFade <= 0.001f)
                return "visibility target is active; effect is fading in";

            // The cookie checks come after the controller checks, so an effect that is disabled is
            // reported as disabled even when the mask controller is also missing.
            if (cookie == null)
                return "cloud mask controller is unavailable";

            if (!cookie.ResourcesReady)
                return "cloud mask resources are unavailable";

            if (!cookie.GenerationBufferAttached)
                return "cloud mask is waiting for a camera attachment";

            if (!runtime.CloudRenderRequested)
                return "cloud rendering is not requested";

            if (!cookie.ScreenSpaceBufferAttached)
                return "screen-space shadow buffer is not attached; check that the game has directional "
                    + "screen-space shadows enabled";

            // A scale below full strength is reported with its value; for example, 0.6 gives
            // "winter dims the shadows to 0.6 of full strength". A scale of 1 or more passes on.
            if (runtime.WinterStrengthScale < 1f)
                return "winter dims the shadows to " + runtime.WinterStrengthScale.ToString("R") +
                    " of full strength";

            // 0.999 leaves room for a fade just short of 1. A NaN fade compares false here and
            // falls through to "active".
            if (cookie.HorizonFade < 0.999f)
                return "the sun is inside the horizon fade ramp, at " +
                    FormatOptionalValue(cookie.HorizonFade) + " of full strength";

            return "active";
        }

        /// <summary>
        /// Uses the same first-match pattern as the cloud-shadow reason. Here, though, night and
        /// roof disable caustics outright with no setting involved, and the renderer's own settings
        /// are checked before most runtime conditions. AppendRuntimeState returns before calling
        /// this when the renderer is null, so renderer is non-null here.
        /// </summary>
        private static string GetCausticsStateReason(
            CloudShadowsRuntimeSnapshot runtime,
            CloudShadowsRendererSnapshot renderer)
        {
            if (!runtime.WorldReady)
                return "world is not ready";

            if (!renderer.CausticsEnabled)
                return "disabled by Water Caustic Lighting.Enabled";

            // A zero or negative intensity counts as disabled, even when Enabled is true.
            if (renderer.CausticsIntensity <= 0f)
                return "disabled because Intensity is zero";

            if (runtime.DebugMaskView)
                return "suppressed by cloud debug-mask view";

            if (runtime.IsNight)
                return "disabled at night";

            if (runtime.IsUnderRoof)
                return "disabled under roof or in a cave";

            if (!runtime.CausticsVisibilityTarget)
                return "inactive while controller conditions are changing";

            if (runtime.CausticsFade <= 0.001f)
                return "visibility target is active; effect is fading in";

            if (!runtime.RenderRequested)
                return "rendering is not requested";

            if (!renderer.ResourcesReady)
                return "renderer resources are unavailable";

            if (!renderer.CommandBufferAttached)
                return "renderer is waiting for a camera attachment";

            // Takes the brightest of the red, green and blue channels. A light coloured (0, 0, 0)
            // gives 0 and is reported as supplying no energy even at positive intensity, while (1,
            // 0.2, 0) gives 1 and passes.
            float lightColor = UnityEngine.Mathf.Max(
                renderer.CausticsLightColor.r,
                UnityEngine.Mathf.Max(
                    renderer.CausticsLightColor.g,
                    renderer.CausticsLightColor.b));
            if (renderer.CausticsLightIntensity <= 0f || lightColor <= 0f)
                return "directional light supplies no usable energy";

            return "active";
        }

        /// <summary>
        /// Lists only cameras in loaded scenes, so sceneless cameras returned by
        /// FindObjectsOfTypeAll are left out. The count line covers every camera in the list, while
        /// the details stop at CameraLimit. Each camera is read in its own try, so a camera that
        /// throws yields an error line with its index.
        /// </summary>
        private static void AppendCameras(System.Text.StringBuilder dump)
        {
            System.Collections.Generic.List<UnityEngine.Camera> cameras = FindComponentsInLoadedScenes<UnityEngine.Camera>();
            dump.AppendLine("Camera count in loaded scenes: " + cameras.Count);
            dump.AppendLine("First cameras (limit " + CameraLimit + "):");

            // The loop stops at whichever is smaller, the list size or the limit; the printed
            // indices match positions in the filtered list.
            for (int i = 0; i < cameras.Count && i < CameraLimit; i++)
            {
                UnityEngine.Camera camera = cameras[i];
                try
                {
                    string targetTexture = camera.targetTexture == null ? "<none>" : camera.targetTexture.name;
                    dump.Append("[" + i + "] ");
                    dump.Append("Name=" + camera.name + "; ");
                    dump.Append("Type=" + camera.cameraType + "; ");
                    dump.Append("Active=" + camera.gameObject.activeInHierarchy + "; ");
                    dump.Append("Enabled=" + camera.enabled + "; ");
                    dump.Append("TargetTexture=" + targetTexture + "; ");
                    dump.Append("ClearFlags=" + camera.clearFlags + "; ");
                    dump.Append("CullingMask=" + FormatMask(camera.cullingMask) + "; ");
                    dump.Append("RenderingPath=" + camera.renderingPath + "; ");
                    dump.Append("ActualRenderingPath=" + camera.actualRenderingPath + "; ");
                    dump.Append("DepthTextureMode=" + camera.depthTextureMode + "; ");
                    dump.Append("HDR=" + camera.allowHDR + "; ");
                    dump.Append("PixelSize=" + camera.pixelWidth + "x" + camera.pixelHeight + "; ");
                    dump.Append("CommandBufferCount=" + camera.commandBufferCount);
                    dump.AppendLine();
                }
                catch (System.Exception exception)
                {
                    AppendException(dump, "Camera [" + i + "] could not be read", exception);
                }
            }
        }

        /// <summary>
        /// Reads the global RenderSettings. Skybox and sun are each fetched once into a local
        /// inside their own try block. Their detail lines print only when the local is non-null, so
        /// those lambdas never run against a missing object.
        /// </summary>
        private static void AppendRenderSettings(System.Text.StringBuilder dump)
        {
            UnityEngine.Material skybox = null;
            try
            {
                skybox = UnityEngine.RenderSettings.skybox;
                dump.AppendLine("Skybox material exists: " + (skybox != null));
            }
            catch (System.Exception exception)
            {
                AppendException(dump, "RenderSettings.skybox lookup failed", exception);
            }

            if (skybox != null)
            {
                AppendSafeValue(dump, "Skybox material name", () => skybox.name);
                AppendSafeValue(dump, "Skybox shader name", () => GetShaderName(skybox));
            }

            AppendSafeValue(dump, "Ambient mode", () => UnityEngine.RenderSettings.ambientMode);
            AppendSafeValue(dump, "Ambient intensity", () => UnityEngine.RenderSettings.ambientIntensity);

            UnityEngine.Light sun = null;
            try
            {
                sun = UnityEngine.RenderSettings.sun;
                dump.AppendLine("RenderSettings.sun exists: " + (sun != null));
            }
            catch (System.Exception exception)
            {
                AppendException(dump, "RenderSettings.sun lookup failed", exception);
            }

            if (sun != null)
            {
                AppendSafeValue(dump, "Sun light name", () => sun.name);
                AppendSafeValue(dump, "Sun light type", () => sun.type);
                // Any mode other than None counts as shadows enabled; the raw mode follows on the
                // next line.
                AppendSafeValue(dump, "Sun shadows enabled", () => sun.shadows != UnityEngine.LightShadows.None);
                AppendSafeValue(dump, "Sun shadow mode", () => sun.shadows);
                AppendSafeValue(dump, "Sun shadowStrength", () => sun.shadowStrength);
                AppendSafeValue(dump, "Sun cookie", () => GetObjectName(sun.cookie));
                AppendSafeValue(dump, "Sun cookieSize", () => sun.cookieSize);
            }

            AppendSafeValue(dump, "Fog enabled", () => UnityEngine.RenderSettings.fog);
            AppendSafeValue(dump, "Fog color", () => UnityEngine.RenderSettings.fogColor);
            AppendSafeValue(dump, "Fog mode", () => UnityEngine.RenderSettings.fogMode);
            AppendSafeValue(dump, "Fog density", () => UnityEngine.RenderSettings.fogDensity);
            AppendSafeValue(dump, "Fog start distance", () => UnityEngine.RenderSettings.fogStartDistance);
            AppendSafeValue(dump, "Fog end distance", () => UnityEngine.RenderSettings.fogEndDistance);
            AppendSafeValue(dump, "Default reflection mode", () => UnityEngine.RenderSettings.defaultReflectionMode);
        }

        /// <summary>
        /// Has the same shape as AppendCameras: all lights in loaded scenes are counted, the first
        /// LightLimit get one line each, and a light that throws becomes an indexed error line.
        /// </summary>
        private static void AppendLights(System.Text.StringBuilder dump)
        {
            System.Collections.Generic.List<UnityEngine.Light> lights = FindComponentsInLoadedScenes<UnityEngine.Light>();
            dump.AppendLine("Light count in loaded scenes: " + lights.Count);
            dump.AppendLine("First lights (limit " + LightLimit + "):");

            for (int i = 0; i < lights.Count && i < LightLimit; i++)
            {
                UnityEngine.Light light = lights[i];
                try
                {
                    dump.Append("[" + i + "] ");
                    dump.Append("Name=" + light.name + "; ");
                    dump.Append("Type=" + light.type + "; ");
                    dump.Append("ShadowsEnabled=" + (light.shadows != UnityEngine.LightShadows.None) + "; ");
                    dump.Append("ShadowMode=" + light.shadows + "; ");
                    dump.Append("ShadowStrength=" + light.shadowStrength + "; ");
                    dump.Append("Range=" + light.range + "; ");
                    dump.Append("Color=" + light.color + "; ");
                    dump.Append("Cookie=" + GetObjectName(light.cookie) + "; ");
                    dump.Append("CookieSize=" + light.cookieSize + "; ");
                    dump.Append("CullingMask=" + FormatMask(light.cullingMask));
                    dump.AppendLine();
                }
                catch (System.Exception exception)
                {
                    AppendException(dump, "Light [" + i + "] could not be read", exception);
                }
            }
        }

        /// <summary>
        /// Finds GameObjects whose names contain an ObjectKeywords entry. FindObjectsOfTypeAll also
        /// returns inactive objects and objects outside any scene, so those can appear too, with a
        /// Scene field of "&lt;no valid scene&gt;". Matches beyond ObjectLimit are still counted
        /// but not listed, so the summary can show, for example, 230 matches with 150 reported.
        /// </summary>
        private static void AppendRelatedObjects(System.Text.StringBuilder dump)
        {
            UnityEngine.GameObject[] allObjects;
            try
            {
                allObjects = UnityEngine.Resources.FindObjectsOfTypeAll<UnityEngine.GameObject>();
            }
            catch (System.Exception exception)
            {
                AppendException(dump, "GameObject discovery failed", exception);
                return;
            }

            System.Collections.Generic.HashSet<int> seenIds = new System.Collections.Generic.HashSet<int>();
            int matchingCount = 0;
            int reported = 0;

            foreach (UnityEngine.GameObject gameObject in allObjects)
            {
                try
                {
                    // Null entries and names that do not match are skipped before the instance ID
                    // is read.
                    if (gameObject == null || !ContainsKeyword(gameObject.name, ObjectKeywords))
                        continue;

                    int instanceId = gameObject.GetInstanceID();
                    // HashSet.Add returns false for an ID seen before, so a repeated object is
                    // neither counted nor listed again.
                    if (!seenIds.Add(instanceId))
                        continue;

                    matchingCount++;
                    // Counting happens before this check, so the summary total covers every unique
                    // match and not just the listed ones.
                    if (reported >= ObjectLimit)
                        continue;

                    string scene = FormatScene(gameObject.scene);
                    string hierarchy = GetHierarchyPath(gameObject.transform);
                    // Shows the object's own component types, or its parent's when it has none;
                    // see GetObjectTypeSummary.
                    string types = GetObjectTypeSummary(gameObject);

                    dump.AppendLine("[" + reported + "] " +
                        "Name=" + gameObject.name + "; " +
                        "Types=" + types + "; " +
                        "ActiveSelf=" + gameObject.activeSelf + "; " +
                        "Scene=" + scene + "; " +
                        "Hierarchy=" + hierarchy);
                    // reported also serves as the printed index, so indices run from 0 without
                    // gaps even when objects in between were skipped.
                    reported++;
                }
                catch (System.Exception exception)
                {
                    AppendException(dump, "A related GameObject could not be read", exception);
                }
            }

            dump.AppendLine("Unique matching objects: " + matchingCount +
                "; reported: " + reported + "; limit: " + ObjectLimit);
        }

        /// <summary>
        /// Collects the distinct names of shaders that match ShaderKeywords, ignoring case, so
        /// "Custom/Sky" and "custom/sky" count once under whichever spelling came first. Names are
        /// sorted case-insensitively before listing, which gives a stable order. The count line
        /// reports the full total, and the listing stops at ShaderLimit.
        /// </summary>
        private static void AppendShaders(System.Text.StringBuilder dump)
        {
            UnityEngine.Shader[] allShaders;
            try
            {
                allShaders = UnityEngine.Resources.FindObjectsOfTypeAll<UnityEngine.Shader>();
            }
            catch (System.Exception exception)
            {
                AppendException(dump, "Shader discovery failed", exception);
                return;
            }

            System.Collections.Generic.HashSet<string> uniqueNames =
                new System.Collections.Generic.HashSet<string>(System.StringComparer.OrdinalIgnoreCase);

            foreach (UnityEngine.Shader shader in allShaders)
            {
                try
                {
                    if (shader != null && ContainsKeyword(shader.name, ShaderKeywords))
                        uniqueNames.Add(shader.name);
                }
                catch (System.Exception exception)
                {
                    AppendException(dump, "A shader could not be read", exception);
                }
            }

            System.Collections.Generic.List<string> sortedNames = uniqueNames
                .OrderBy(name => name, System.StringComparer.OrdinalIgnoreCase)
                .ToList();

            dump.AppendLine("Unique matching shaders: " + sortedNames.Count +
                "; reported limit: " + ShaderLimit);
            for (int i = 0; i < sortedNames.Count && i < ShaderLimit; i++)
                dump.AppendLine("[" + i + "] " + sortedNames[i]);
        }

        /// <summary>
        /// Maps each distinct material name, ignoring case, to the shader name of the first
        /// material seen with that name; a later material with the same name but a different shader
        /// is not shown. The output is sorted by name and capped at MaterialLimit, with the total
        /// printed above the list.
        /// </summary>
        private static void AppendMaterials(System.Text.StringBuilder dump)
        {
            UnityEngine.Material[] allMaterials;
            try
            {
                allMaterials = UnityEngine.Resources.FindObjectsOfTypeAll<UnityEngine.Material>();
            }
            catch (System.Exception exception)
            {
                AppendException(dump, "Material discovery failed", exception);
                return;
            }

            System.Collections.Generic.Dictionary<string, string> uniqueMaterials =
                new System.Collections.Generic.Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase);

            foreach (UnityEngine.Material material in allMaterials)
            {
                try
                {
                    if (material == null || !ContainsKeyword(material.name, MaterialKeywords))
                        continue;

                    // Checking ContainsKey before Add keeps the first entry; Add alone would throw
                    // on a repeated name.
                    if (!uniqueMaterials.ContainsKey(material.name))
                        uniqueMaterials.Add(material.name, GetShaderName(material));
                }
                catch (System.Exception exception)
                {
                    AppendException(dump, "A material could not be read", exception);
                }
            }

            System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<string, string>> sortedMaterials =
                uniqueMaterials
                    .OrderBy(pair => pair.Key, System.StringComparer.OrdinalIgnoreCase)
                    .ToList();

            dump.AppendLine("Unique matching materials: " + sortedMaterials.Count +
                "; reported limit: " + MaterialLimit);
            for (int i = 0; i < sortedMaterials.Count && i < MaterialLimit; i++)
            {
                System.Collections.Generic.KeyValuePair<string, string> pair = sortedMaterials[i];
                dump.AppendLine("[" + i + "] Name=" + pair.Key + "; Shader=" + pair.Value);
            }
        }

        /// <summary>
        /// Works in two passes. The first walks every renderer, counts those in the active scene
        /// and keeps the first RendererSampleLimit of them in enumeration order. The second reads
        /// only that sample: it tallies material and shader names across all shared material slots
        /// and builds detail lines for the first RendererDetailLimit sampled renderers. When the
        /// scene holds more renderers than the sample limit, the usage totals therefore describe
        /// the sample, not the whole scene.
        /// </summary>
        private static void AppendRenderers(System.Text.StringBuilder dump)
        {
            UnityEngine.Renderer[] allRenderers;
            UnityEngine.SceneManagement.Scene activeScene;
            try
            {
                // Both lookups share one try, so if either throws the section ends with a single
                // error line.
                activeScene = UnityEngine.SceneManagement.SceneManager.GetActiveScene();
                allRenderers = UnityEngine.Resources.FindObjectsOfTypeAll<UnityEngine.Renderer>();
            }
            catch (System.Exception exception)
            {
                AppendException(dump, "Renderer discovery failed", exception);
                return;
            }

            System.Collections.Generic.List<UnityEngine.Renderer> sample =
                new System.Collections.Generic.List<UnityEngine.Renderer>(RendererSampleLimit);
            int activeSceneCount = 0;

            foreach (UnityEngine.Renderer renderer in allRenderers)
            {
                try
                {
                    // Renderers that are in another scene, in no scene, or whose scene cannot be
                    // read are skipped without an error line, because IsComponentInScene returns
                    // false for them.
                    if (!IsComponentInScene(renderer, activeScene))
                        continue;

                    activeSceneCount++;
                    if (sample.Count < RendererSampleLimit)
                        sample.Add(renderer);
                }
                catch (System.Exception exception)
                {
                    AppendException(dump, "A renderer could not be assigned to a scene", exception);
                }
            }

            System.Collections.Generic.Dictionary<string, int> shaderCounts =
                new System.Collections.Generic.Dictionary<string, int>(System.StringComparer.OrdinalIgnoreCase);
            System.Collections.Generic.Dictionary<string, int> materialCounts =
                new System.Collections.Generic.Dictionary<string, int>(System.StringComparer.OrdinalIgnoreCase);
            System.Collections.Generic.List<string> rendererDetails =
                new System.Collections.Generic.List<string>(RendererDetailLimit);

            for (int i = 0; i < sample.Count; i++)
            {
                UnityEngine.Renderer renderer = sample[i];
                try
                {
                    // sharedMaterials reads the assigned materials without creating per-renderer
                    // copies, which the materials property would do.
                    UnityEngine.Material[] sharedMaterials = renderer.sharedMaterials;
                    if (sharedMaterials == null)
                        sharedMaterials = new UnityEngine.Material[0];

                    System.Collections.Generic.List<string> materialNames =
                        new System.Collections.Generic.List<string>();
                    System.Collections.Generic.List<string> materialShaders =
                        new System.Collections.Generic.List<string>();

                    foreach (UnityEngine.Material material in sharedMaterials)
                    {
                        if (material == null)
                        {
                            materialNames.Add("<null>");
                            materialShaders.Add("<none>");
                            continue;
                        }

                        string materialName = material.name;
                        string shaderName = GetShaderName(material);
                        materialNames.Add(materialName);
                        materialShaders.Add(shaderName);
                        // Tallies are per slot, not per renderer. One renderer that uses the same
                        // material in three slots adds 3 to that material's count.
                        IncrementCount(materialCounts, materialName);
                        IncrementCount(shaderCounts, shaderName);
                    }

                    // The detail index i is the sample index, so a renderer that threw before its
                    // detail line was added leaves a gap in the printed indices.
                    if (rendererDetails.Count < RendererDetailLimit)
                    {
                        rendererDetails.Add("[" + i + "] " +
                            "GameObject=" + renderer.gameObject.name + "; " +
                            "Layer=" + renderer.gameObject.layer + "; " +
                            "RendererType=" + renderer.GetType().FullName + "; " +
                            "Materials=[" + string.Join(", ", materialNames) + "]; " +
                            "Shaders=[" + string.Join(", ", materialShaders) + "]");
                    }
                }
                catch (System.Exception exception)
                {
                    AppendException(dump, "Renderer [" + i + "] could not be read", exception);
                }
            }

            // The summary comes after the two passes, so any error lines from those passes appear
            // above it.
            dump.AppendLine("Active scene: " + FormatScene(activeScene));
            dump.AppendLine("Renderer count in active scene: " + activeSceneCount);
            dump.AppendLine("Renderer sample size: " + sample.Count + "; limit: " + RendererSampleLimit);
            dump.AppendLine("Shader usage in sampled renderers:");
            AppendCounts(dump, shaderCounts);
            dump.AppendLine("Material usage in sampled renderers:");
            AppendCounts(dump, materialCounts);
            dump.AppendLine("First renderer details (limit " + RendererDetailLimit + "):");
            foreach (string detail in rendererDetails)
                dump.AppendLine(detail);
        }

        /// <summary>
        /// Returns the components of type T whose objects sit in a valid, loaded scene, which drops
        /// the sceneless objects that FindObjectsOfTypeAll also returns. The FindObjectsOfTypeAll
        /// call is outside the try, so a failure there propagates to the calling section, where
        /// AppendSection catches it.
        /// </summary>
        private static System.Collections.Generic.List<T> FindComponentsInLoadedScenes<T>()
            where T : UnityEngine.Component
        {
            System.Collections.Generic.List<T> result = new System.Collections.Generic.List<T>();
            T[] allObjects = UnityEngine.Resources.FindObjectsOfTypeAll<T>();

            foreach (T component in allObjects)
            {
                try
                {
                    if (component != null &&
                        component.gameObject.scene.IsValid() &&
                        component.gameObject.scene.isLoaded)
                    {
                        result.Add(component);
                    }
                }
                catch
                {
                    // Skip components that disappear during enumeration or diagnostics.
                }
            }

            return result;
        }

        /// <summary>
        /// Returns true only when the component's scene and the target scene are both valid and
        /// equal. Any exception, such as one from reading a destroyed component, counts as not in
        /// the scene.
        /// </summary>
        private static bool IsComponentInScene(UnityEngine.Component component, UnityEngine.SceneManagement.Scene scene)
        {
            try
            {
                return component != null &&
                    scene.IsValid() &&
                    component.gameObject.scene.IsValid() &&
                    component.gameObject.scene == scene;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Chooses what the Types field shows: the object's own component types if it has any,
        /// otherwise the parent's prefixed with "ParentComponents=", otherwise the runtime type
        /// name of the GameObject itself. A failure inside GetComponentTypeNames returns non-empty
        /// error text, which is shown as it is rather than falling back.
        /// </summary>
        private static string GetObjectTypeSummary(UnityEngine.GameObject gameObject)
        {
            try
            {
                string ownComponents = GetComponentTypeNames(gameObject);
                if (!string.IsNullOrEmpty(ownComponents))
                    return ownComponents;

                UnityEngine.Transform parent = gameObject.transform.parent;
                if (parent != null)
                {
                    string parentComponents = GetComponentTypeNames(parent.gameObject);
                    if (!string.IsNullOrEmpty(parentComponents))
                        return "ParentComponents=" + parentComponents;
                }

                return gameObject.GetType().FullName;
            }
            catch (System.Exception exception)
            {
                return "<type lookup failed: " + FormatException(exception) + ">";
            }
        }

        /// <summary>
        /// Joins the distinct full type names of the components with commas, in GetComponents
        /// order, and keeps at most eight. Null entries, which GetComponents returns for missing
        /// scripts, are skipped, so an object with only such entries yields an empty string.
        /// </summary>
        private static string GetComponentTypeNames(UnityEngine.GameObject gameObject)
        {
            try
            {
                UnityEngine.Component[] components = gameObject.GetComponents<UnityEngine.Component>();
                return string.Join(",", components
                    .Where(component => component != null)
                    .Select(component => component.GetType().FullName)
                    .Distinct(System.StringComparer.Ordinal)
                    .Take(8));
            }
            catch (System.Exception exception)
            {
                return "<component lookup failed: " + FormatException(exception) + ">";
            }
        }

        /// <summary>
        /// Walks up through the parents, pushing each name onto a stack so the joined path reads
        /// root first. For example, a leaf "Clouds" under "Env" under "World" gives
        /// "World/Env/Clouds". The walk stops after 64 levels, and if a parent still remains the
        /// path is prefixed with ".../" to show it was cut.
        /// </summary>
        private static string GetHierarchyPath(UnityEngine.Transform transform)
        {
            try
            {
                System.Collections.Generic.Stack<string> names =
                    new System.Collections.Generic.Stack<string>();

                UnityEngine.Transform current = transform;
                int guard = 0;
                while (current != null && guard < 64)
                {
                    names.Push(current.name);
                    current = current.parent;
                    guard++;
                }

                string path = string.Join("/", names.ToArray());
                return current == null ? path : ".../" + path;
            }
            catch (System.Exception exception)
            {
                return "<hierarchy lookup failed: " + FormatException(exception) + ">";
            }
        }

        /// <summary>
        /// Formats a scene as name, path and loaded flag. An invalid scene, as reported for objects
        /// outside any scene, prints "&lt;no valid scene&gt;", and a scene with an empty path
        /// prints "&lt;no path&gt;".
        /// </summary>
        private static string FormatScene(UnityEngine.SceneManagement.Scene scene)
        {
            try
            {
                if (!scene.IsValid())
                    return "<no valid scene>";

                string path = string.IsNullOrEmpty(scene.path) ? "<no path>" : scene.path;
                return "Name=" + scene.name + "; Path=" + path + "; Loaded=" + scene.isLoaded;
            }
            catch (System.Exception exception)
            {
                return "<scene lookup failed: " + FormatException(exception) + ">";
            }
        }

        private static string GetObjectName(UnityEngine.Object unityObject)
        {
            try
            {
                return unityObject == null ? "<none>" : unityObject.name;
            }
            catch (System.Exception exception)
            {
                return "<name lookup failed: " + FormatException(exception) + ">";
            }
        }

        private static string GetShaderName(UnityEngine.Material material)
        {
            try
            {
                return material == null || material.shader == null ? "<none>" : material.shader.name;
            }
            catch (System.Exception exception)
            {
                return "<shader lookup failed: " + FormatException(exception) + ">";
            }
        }

        /// <summary>
        /// Returns true when any keyword occurs anywhere in value, ignoring case; null or empty
        /// values match nothing. With the object keywords, "Sky_Dome" matches "sky" and "Cube"
        /// matches nothing.
        /// </summary>
        private static bool ContainsKeyword(string value, System.Collections.Generic.IEnumerable<string> keywords)
        {
            try
            {
                if (string.IsNullOrEmpty(value))
                    return false;

                foreach (string keyword in keywords)
                {
                    if (value.IndexOf(keyword, System.StringComparison.OrdinalIgnoreCase) >= 0)
                        return true;
                }

                return false;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Prints the signed mask followed by its bit pattern in hex. The unchecked cast
        /// reinterprets negatives, so an all-layers mask of -1 prints "-1 (0xFFFFFFFF)" and layer 5
        /// alone (32) prints "32 (0x00000020)".
        /// </summary>
        private static string FormatMask(int mask)
        {
            try
            {
                return mask + " (0x" + unchecked((uint)mask).ToString("X8") + ")";
            }
            catch (System.Exception exception)
            {
                return "<mask formatting failed: " + FormatException(exception) + ">";
            }
        }

        /// <summary>
        /// Adds one to the count for name, starting new keys at 1; null or empty names share the
        /// "&lt;unnamed&gt;" key. Key matching follows the dictionary's comparer, which ignores
        /// case in AppendRenderers.
        /// </summary>
        private static void IncrementCount(System.Collections.Generic.IDictionary<string, int> counts, string name)
        {
            try
            {
                string key = string.IsNullOrEmpty(name) ? "<unnamed>" : name;
                int current;
                counts[key] = counts.TryGetValue(key, out current) ? current + 1 : 1;
            }
            catch
            {
                // Counting is diagnostic only and must never interrupt the dump.
            }
        }

        private static void AppendCounts(
            System.Text.StringBuilder dump,
            System.Collections.Generic.IDictionary<string, int> counts)
        {
            try
            {
                if (counts.Count == 0)
                {
                    dump.AppendLine("<none>");
                    return;
                }

                foreach (System.Collections.Generic.KeyValuePair<string, int> pair in counts
                    .OrderByDescending(entry => entry.Value)
                    .ThenBy(entry => entry.Key, System.StringComparer.OrdinalIgnoreCase))
                {
                    dump.AppendLine(pair.Key + ": " + pair.Value);
                }
            }
            catch (System.Exception exception)
            {
                AppendException(dump, "Count aggregation could not be written", exception);
            }
        }

        /// <summary>
        /// Formats a diagnostic float, labelling the two sentinels that never carry a real number:
        /// NaN means the measurement has not run yet, and positive infinity means nothing rendered.
        /// Neither must ever be written out as a legitimate-looking value.
        /// </summary>
        private static string FormatOptionalValue(float value)
        {
            if (float.IsNaN(value))
                return "<not measured yet>";

            if (float.IsPositiveInfinity(value))
                return "<never within view>";

            // Negative infinity has no assigned meaning, so it is labelled rather than printed as
            // a number.
            if (float.IsNegativeInfinity(value))
                return "<negative infinity>";

            // "R" gives a round-trip representation, so the printed text parses back to the same
            // float.
            return value.ToString("R");
        }

        /// <summary>
        /// Treats the downward component as the sine of the sun's elevation and returns its arcsine
        /// in degrees; for example, 0.5 gives about 30 and 1 gives 90. Clamping keeps values
        /// slightly outside -1..1 from making Asin return NaN and maps infinities to ±90, so only
        /// NaN is reported as unknown.
        /// </summary>
        private static string FormatSunElevationDegrees(float sunDownwardAmount)
        {
            if (float.IsNaN(sunDownwardAmount))
                return "<unknown>";

            float clamped = UnityEngine.Mathf.Clamp(sunDownwardAmount, -1f, 1f);
            return (System.Math.Asin(clamped) * 180.0 / System.Math.PI).ToString("R") + " degrees";
        }

        /// <summary>
        /// Runs the getter inside a try, so a throwing property becomes an "[ERROR] label could not
        /// be read" line. Value types are boxed into the object result and printed through their
        /// ToString, and a null result prints "&lt;null&gt;".
        /// </summary>
        private static void AppendSafeValue(
            System.Text.StringBuilder dump,
            string label,
            System.Func<object> getValue)
        {
            try
            {
                object value = getValue();
                dump.AppendLine(label + ": " + (value ?? "<null>"));
            }
            catch (System.Exception exception)
            {
                AppendException(dump, label + " could not be read", exception);
            }
        }

        /// <summary>
        /// Writes one "[ERROR] context: Type: message" line with no stack trace. A failure while
        /// appending is swallowed, so callers that use this from catch blocks do not throw again.
        /// </summary>
        private static void AppendException(
            System.Text.StringBuilder dump,
            string context,
            System.Exception exception)
        {
            try
            {
                dump.AppendLine("[ERROR] " + context + ": " + FormatException(exception));
            }
            catch
            {
                // The diagnostic dump must be resilient enough to keep writing after an error.
            }
        }

        /// <summary>
        /// Uses only the exception's short type name and its message, for example
        /// "InvalidOperationException: The plugin directory could not be determined"; a null
        /// exception gives "&lt;unknown exception&gt;".
        /// </summary>
        private static string FormatException(System.Exception exception)
        {
            try
            {
                return exception == null
                    ? "<unknown exception>"
                    : exception.GetType().Name + ": " + exception.Message;
            }
            catch
            {
                return "<exception formatting failed>";
            }
        }

        /// <summary>
        /// Logs at error level through the BepInEx logger, using the same exception format as the
        /// report lines.
        /// </summary>
        private static void TryLogError(
            BepInEx.Logging.ManualLogSource logger,
            string context,
            System.Exception exception)
        {
            try
            {
                logger.LogError(context + ": " + FormatException(exception));
            }
            catch
            {
                // Logging is best-effort diagnostic behavior and must never interrupt startup.
            }
        }
    }
}
