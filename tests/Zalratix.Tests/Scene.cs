/*
 * Gives every test a reset player loop and its own empty temporary folder as the persistence path;
 * with parallel runs turned off for the assembly, these static settings are never shared by two
 * tests at once.
 */
using System;
using System.IO;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Zalratix.Tests
{
    /// <summary>A fresh, empty scene and persistence folder for each test.</summary>
    public abstract class SceneTest : IDisposable
    {
        protected SceneTest()
        {
            PlayerLoop.Reset();
            Folder = Path.Combine(Path.GetTempPath(), "zalratix-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Folder);
            Application.persistentDataPath = Folder;
        }

        protected string Folder { get; }

        public virtual void Dispose()
        {
            PlayerLoop.Reset();
            // A folder that is still held open is left behind rather than failing the test.
            try { Directory.Delete(Folder, true); } catch (IOException) { }
        }
    }
}
