/*
 * Checks the Meadows and Plains firefly swarms by reading particle positions, colours and sizes
 * from their ParticleSystem after time changes and frame runs. Helpers measure horizontal distance
 * from the origin, the mean position and the number of spatial clusters. Other tests cover fading
 * in rain or under a roof, spawn points rejected on built structures and live sprite swaps. A
 * one-shot sprite capture is also covered, which writes a PNG and turns its own setting back off
 * in the config file.
 */
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

namespace ValheimVisualEnhanced.Tests
{
    public class FirefliesTests
    {
        [Fact]
        public void MeadowsFirefliesGlowYellowOnOpenGroundAroundThePlayerAtNightOnly()
        {
            var game = Games.Start().Run("world", "frames 1");
            // In daytime there is no Meadows swarm after one frame.
            Assert.Null(game.Fireflies("Meadows"));

            // Particles are placed at the next state check, then drift for up to a second.
            game.Run("time 0.9", "frames 10");
            ParticleSystem.Particle[] particles = Particles(game.Fireflies("Meadows"));
            // The test expects 36 particles, each within about 24 m horizontally of the player and
            // 0.3 to 2.45 m above y 32. Each has full red and green well above blue, which reads
            // as yellow.
            Assert.Equal(36, particles.Length);
            Assert.All(particles, particle =>
            {
                Assert.True(Horizontal(particle.position) <= 24.1f);
                Assert.InRange(particle.position.y - 32f, 0.3f, 2.45f);
                Assert.Equal(255, particle.startColor.r);
                Assert.True(particle.startColor.g > particle.startColor.b + 60);
            });

            game.Run("biome BlackForest", "frames 10");
            // Leaving the Meadows deactivates the swarm object but keeps it.
            Assert.False(game.Fireflies("Meadows").gameObject.activeSelf);
        }

        [Fact]
        public void PlainsFirefliesDriftInSwarmsThatStayOnTheLeash()
        {
            var game = Games.Start().Run("world", "biome Plains", "time 0.9", "frames 1");
            ParticleSystem plains = game.Fireflies("Plains");
            ParticleSystem.Particle[] start = Particles(plains);
            Assert.Equal(40, start.Length);
            Assert.All(start, particle => Assert.True(particle.startColor.g < 160 && particle.startColor.r == 255));
            // The 40 starting particles must form between one and four groups.
            Assert.InRange(Clusters(start), 1, 4);

            game.Run("frames 40");
            Vector3 before = Centre(start), after = Centre(Particles(plains));
            // After 40 frames the mean position has moved over 0.3 m, so the swarm drifts as a
            // whole.
            Assert.True((after - before).magnitude > 0.3f);

            // The player walks 40 m away: the swarm is leashed back to them.
            Vector3 walked = new Vector3(40f, 0f, 0f);
            Player.m_localPlayer.transform.position += walked;
            game.Run("frames 40");
            // The bound is 20 × 1.35 + 3 = 30 m horizontally from the player's new position.
            Assert.All(Particles(plains), particle => Assert.True(Horizontal(particle.position - walked) < 20f * 1.35f + 3f));
        }

        [Theory]
        [InlineData("Meadows", "env Rain")]
        [InlineData("Meadows", "roof on")]
        [InlineData("Plains", "env Rain")]
        [InlineData("Plains", "roof on")]
        public void FirefliesFadeOutInRainAndUnderShelterThenStop(string biome, string condition)
        {
            var game = Games.Start().Run("world", "biome " + biome, "time 0.9", "frames 5", condition, "frames 12");
            ParticleSystem fireflies = game.Fireflies(biome);
            Material material = fireflies.GetComponent<ParticleSystemRenderer>().sharedMaterial;
            // Twelve frames after the condition the material alpha is mid-fade. Twenty more frames
            // finish the fade, deactivate the object and clear its particles.
            Assert.InRange(material.GetColor("_Color").a, 0.01f, 0.99f);

            game.Run("frames 20");
            Assert.False(fireflies.gameObject.activeSelf);
            Assert.Equal(0, fireflies.particleCount);
        }

        [Fact]
        public void SpawnPointsOnBuiltStructuresAreRejected()
        {
            // With the roof automation off, the swarm stays alive under the roof, so spawn
            // rejection can be observed. With a 6 m radius some points must fail, leaving 1 to 35
            // particles and none inside the 4 m square around the origin.
            var game = Games.Start().Run(
                "world",
                "roof on",
                "config Automation.AutoDisableMeadowsFirefliesUnderRoof = false",
                "config Meadows Fireflies.RadiusMeters = 6",
                "time 0.9",
                "frames 1");

            ParticleSystem.Particle[] particles = Particles(game.Fireflies("Meadows"));
            Assert.InRange(particles.Length, 1, 35);
            Assert.DoesNotContain(particles, particle => Mathf.Abs(particle.position.x) <= 4f && Mathf.Abs(particle.position.z) <= 4f);
        }

        [Theory]
        [InlineData("SoftGlow", 32, FilterMode.Bilinear, 6)]
        [InlineData("Pixel", 1, FilterMode.Point, 1)]
        [InlineData("NativeThistle", 64, FilterMode.Bilinear, 7)]
        public void ALiveSpriteChangeSwapsTheTextureAndScalesTheParticles(string sprite, int size, FilterMode filter, int mipmaps)
        {
            // Starting on Pixel and switching after one frame tests a live swap rather than the
            // initial choice.
            var game = Games.Start().Run(
                "world",
                "time 0.9",
                "config Meadows Fireflies.Sprite = Pixel",
                "frames 1",
                "config Meadows Fireflies.Sprite = " + sprite,
                "config Meadows Fireflies.SpriteScale = 5",
                "frames 11");

            ParticleSystem meadows = game.Fireflies("Meadows");
            Texture texture = meadows.GetComponent<ParticleSystemRenderer>().sharedMaterial.GetTexture("_MainTex");
            Assert.Equal(size, texture.width);
            Assert.Equal(filter, texture.filterMode);
            Assert.Equal(mipmaps, texture.mipmapCount);
            // Start sizes must stay within the base range of 0.014 to 0.024 times the scale of 5.
            Assert.All(Particles(meadows), particle => Assert.InRange(particle.startSize, 0.014f * 5f, 0.024f * 5f));
        }

        [Fact]
        public void CaptureWritesTheThistleSpriteAt64PixelsAndResetsItself()
        {
            var game = Games.Start().Run("world", "time 0.9", "frames 1", "config General.CaptureFireflySpriteOnce = true", "frames 1");

            byte[] png = File.ReadAllBytes(Path.Combine(game.PluginDirectory, "valheim-firefly-sprite.png"));
            // Bytes 16 to 23 of a PNG hold the IHDR width and height as big-endian 32-bit values,
            // here 64 and 64.
            Assert.Equal(new byte[] { 0, 0, 0, 64, 0, 0, 0, 64 }, png.Skip(16).Take(8));
            Assert.Contains("firefly sprite capture: wrote 64x64 to valheim-firefly-sprite.png", game.Log);
            // The capture writes its flag back as false in the saved config file.
            Assert.Contains("CaptureFireflySpriteOnce = false", File.ReadAllText(game.ConfigPath));
        }

        [Fact]
        public void CaptureBeforeAnySwarmHasLoadedExplainsAndStillResets()
        {
            var game = Games.Start().Run("config General.CaptureFireflySpriteOnce = true", "frames 1");

            Assert.Contains("neither swarm has loaded its native particle material", game.Log);
            Assert.Contains("CaptureFireflySpriteOnce = false", File.ReadAllText(game.ConfigPath));
            // With no swarm loaded no PNG is written, but the flag is still reset.
            Assert.False(File.Exists(Path.Combine(game.PluginDirectory, "valheim-firefly-sprite.png")));
        }

        private static ParticleSystem.Particle[] Particles(ParticleSystem system)
        {
            // Sizing the array to the live count lets GetParticles fill in every particle.
            var particles = new ParticleSystem.Particle[system.particleCount];
            system.GetParticles(particles);
            return particles;
        }

        // The stand-in player stands at the origin.
        private static float Horizontal(Vector3 position) => Mathf.Sqrt(position.x * position.x + position.z * position.z);

        private static Vector3 Centre(ParticleSystem.Particle[] particles) =>
            particles.Aggregate(Vector3.zero, (sum, particle) => sum + particle.position) / particles.Length;

        // Groups of particles within 3.5 m of a neighbour.
        private static int Clusters(ParticleSystem.Particle[] particles)
        {
            // Union-find: each index starts as its own group. Root follows parent links to the top
            // and points each visited entry straight at it on the way back.
            int[] group = Enumerable.Range(0, particles.Length).ToArray();
            int Root(int i) => group[i] == i ? i : group[i] = Root(group[i]);
            for (int i = 0; i < particles.Length; i++)
            {
                for (int j = 0; j < i; j++)
                {
                    if ((particles[i].position - particles[j].position).magnitude < 3.5f)
                    {
                        // Any two particles closer than 3.5 m are merged, so a chain joins into
                        // one group even when its ends are far apart.
                        group[Root(i)] = Root(j);
                    }
                }
            }

            // Counting distinct roots gives the number of groups. For example, particles at 0, 3
            // and 10 m along a line give 2.
            return Enumerable.Range(0, particles.Length).Select(Root).Distinct().Count();
        }
    }
}
