/*
 * Round-trips a project configuration through Project.WriteProject and Project.ReadProject in a
 * temp folder, and reads a hand-written project.conf that lacks its Services. Parallel runs are
 * off for the assembly because ServiceCenterTests change the process's current folder, an
 * environment variable and static editor state.
 */
using System.Collections.Generic;
using System.IO;
using GameBox.Framework;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace GameBox.Tests
{
	public class ProjectTests
	{
		[Fact]
		public void WrittenProjectReadsBackWithStatesAsLong()
		{
			var folder = Directory.CreateTempSubdirectory().FullName;
			Project.WriteProject(folder, new ProjectConf() {
				Name = "Game",
				Version = "1.2.0",
				Files = new string[]{ "GameBox/A.cs" },
				Services = new Dictionary<string, object>() { { "com.giant.service.a", 1L }, { "com.giant.service.b", -1L } },
				Libraries = new Dictionary<string, object>() { { "json", 0L } }
			});

			var projectConf = Project.ReadProject(folder);

			Assert.Equal("Game", projectConf.Name);
			Assert.Equal("1.2.0", projectConf.Version);
			Assert.Equal(new string[]{ "GameBox/A.cs" }, projectConf.Files);
			// Expected values are written as 1L because a boxed int would not equal the boxed long
			// read back.
			Assert.Equal(1L, projectConf.Services["com.giant.service.a"]);
			Assert.Equal(-1L, projectConf.Services["com.giant.service.b"]);
			Assert.Equal(0L, projectConf.Libraries["json"]);
		}

		[Fact]
		public void ProjectWithoutServicesReadsAsEmptyServices()
		{
			var folder = Directory.CreateTempSubdirectory().FullName;
			Directory.CreateDirectory(Path.Combine(folder, "GameBox"));
			// ReadProject takes the folder that holds GameBox/project.conf.
			File.WriteAllText(Path.Combine(folder, "GameBox/project.conf"), "{\"Name\":\"Game\",\"Version\":\"1.0.0\"}");

			Assert.Empty(Project.ReadProject(folder).Services);
		}
	}
}
