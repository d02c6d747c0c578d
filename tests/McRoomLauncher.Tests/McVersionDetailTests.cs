/*
 * Tests McVersionDetail.Parse on an old-format version JSON with natives and Maven-style
 * libraries, on a new-format one with rule-gated arguments, a Java version and logging, and on
 * inputs that are null or not an object, which must still give a usable object.
 */
using System;
using McRoomLauncher;
using Xunit;

namespace McRoomLauncher.Tests
{
    public class McVersionDetailTests
    {
        /// <summary>
        /// These tests write JSON with single quotes, which are turned into double quotes before
        /// McJson.Parse.
        /// </summary>
        static McVersionDetail Parse(string json)
        {
            return McVersionDetail.Parse(McJson.Parse(json.Replace('\'', '"')));
        }

        [Fact]
        public void ReadsTheOldFormatWithNativesAndMavenLibraries()
        {
            // The id is padded with spaces and must come back trimmed.
            McVersionDetail d = Parse("{'id':' 1.7.10 ','type':'release','mainClass':'net.minecraft.client.main.Main','assets':'1.7.10',"
                + "'minecraftArguments':'--username ${auth_player_name}  --demo','releaseTime':'2014-05-14T17:29:23+00:00',"
                + "'assetIndex':{'id':'1.7.10','url':'http://127.0.0.1/i.json','sha1':'ab','size':100,'totalSize':9000000000},"
                + "'libraries':["
                + "{'name':'org.lwjgl.lwjgl:lwjgl-platform:2.9.1','natives':{'linux':'natives-linux','windows':'natives-windows-${arch}'},"
                + " 'extract':{'exclude':['META-INF/']},'downloads':{'artifact':{'path':'a/p.jar','url':'http://127.0.0.1/p.jar','sha1':'s1','size':5},"
                + " 'classifiers':{'natives-windows-64':{'path':'n/64.jar','url':'http://127.0.0.1/64.jar','sha1':'s64','size':7},"
                + "                'natives-windows-32':{'path':'n/32.jar','url':'http://127.0.0.1/32.jar','sha1':'s32','size':6}}}},"
                + "{'name':'net.minecraft:launchwrapper:1.12'},"
                + "{'name':'org.ow2.asm:asm-all:5.0.3','url':'http://127.0.0.1/maven/','sha1':'aa','size':3},"
                + "{'name':'tv.twitch:twitch-platform:5.16:natives-osx@zip','natives':{'osx':'natives-osx'}},"
                + "{'name':'com.example:x:1','natives':{'windows':'natives-windows'},'url':'http://127.0.0.1/m'},"
                + "'not a library',{}]}");
            Assert.Equal("1.7.10", d.Id);
            // minecraftArguments is kept verbatim, double space included, and no game or jvm
            // argument lists are built from it.
            Assert.Equal("--username ${auth_player_name}  --demo", d.MinecraftArguments);
            Assert.Empty(d.GameArgs);
            Assert.Empty(d.JvmArgs);
            Assert.Null(d.Logging);
            Assert.Null(d.Client);
            Assert.False(d.HasJavaVersion);
            // With no javaVersion block, HasJavaVersion is false and the major is 0.
            Assert.Equal(0, d.Java.Major);
            // totalSize is larger than an int can hold and must survive as a long.
            Assert.Equal(9000000000L, d.AssetIndex.TotalSize);
            Assert.Empty(d.AssetIndex.Objects);

            // Seven list entries give five libraries: lwjgl-platform yields two, while the
            // osx-only twitch natives, the bare string and the empty object give none.
            Assert.Equal(5, d.Libraries.Count);
            McLibrary art = d.Libraries[0];
            Assert.False(art.IsNative);
            Assert.Equal("a/p.jar", art.Path);
            McLibrary nat = d.Libraries[1];
            // ${arch} in the windows natives key is replaced by 64 or 32 from the OS bitness, and
            // that picks the classifier used for the name, path and url.
            string bits = Environment.Is64BitOperatingSystem ? "64" : "32";
            Assert.True(nat.IsNative);
            Assert.Equal("org.lwjgl.lwjgl:lwjgl-platform:2.9.1:natives-windows-" + bits, nat.Name);
            Assert.Equal("n/" + bits + ".jar", nat.Path);
            Assert.Equal("http://127.0.0.1/" + bits + ".jar", nat.Url);
            Assert.Equal(new[] { "META-INF/" }, nat.ExtractExclude.ToArray());

            // Without downloads, the path comes from the Maven name: group dots become slashes,
            // followed by artifact, version and artifact-version.jar.
            Assert.Equal("net/minecraft/launchwrapper/1.12/launchwrapper-1.12.jar", d.Libraries[2].Path);
            Assert.Equal("", d.Libraries[2].Url);
            // A library-level url is a repository base with the Maven path appended.
            Assert.Equal("http://127.0.0.1/maven/org/ow2/asm/asm-all/5.0.3/asm-all-5.0.3.jar", d.Libraries[3].Url);
            Assert.Equal("aa", d.Libraries[3].Sha1);
            Assert.Equal(3, d.Libraries[3].Size);
            // A natives map without windows gives no entry; natives without downloads still get a path.
            Assert.True(d.Libraries[4].IsNative);
            // The natives classifier joins the file name as artifact-version-classifier.jar, and
            // the url is the base plus that path.
            Assert.Equal("com/example/x/1/x-1-natives-windows.jar", d.Libraries[4].Path);
            Assert.Equal("http://127.0.0.1/m/com/example/x/1/x-1-natives-windows.jar", d.Libraries[4].Url);
        }

        [Fact]
        public void ReadsTheNewFormatWithRulesJavaAndLogging()
        {
            // inheritsFrom is only a space and must come back empty.
            McVersionDetail d = Parse("{'id':'1.20.4','inheritsFrom':' ','complianceLevel':1,"
                + "'javaVersion':{'component':'java-runtime-gamma','majorVersion':17},"
                + "'downloads':{'client':{'url':'http://127.0.0.1/c.jar','sha1':'cc','size':12}},"
                + "'logging':{'client':{'argument':'-Dlog4j.configurationFile=${path}','file':{'id':' client-1.12.xml ','url':'u','sha1':'s','size':888},'type':'log4j2-xml'}},"
                + "'arguments':{'game':['--username','${auth_player_name}',"
                + "  {'rules':[{'action':'allow','features':{'is_demo_user':true}}],'value':'--demo'},"
                + "  {'rules':[{'action':'allow','features':{'has_custom_resolution':true}}],'value':['--width','${resolution_width}']},7],"
                + " 'jvm':[{'rules':[{'action':'allow','os':{'name':'windows','version':'^10\\\\.'}}],'value':['-Dos.name=Windows 10']},'-cp','${classpath}']},"
                + "'libraries':[{'name':'org.lwjgl:lwjgl:3.3.2:natives-windows','rules':[{'action':'allow','os':{'name':'windows'}}],"
                + " 'downloads':{'artifact':{'path':'org/lwjgl/lwjgl/3.3.2/lwjgl-3.3.2-natives-windows.jar','url':'u','sha1':'s','size':1}}}]}");
            Assert.Equal("", d.InheritsFrom);
            Assert.Equal(1, d.ComplianceLevel);
            Assert.True(d.HasJavaVersion);
            Assert.Equal(17, d.Java.Major);
            Assert.Equal(12, d.Client.Size);
            // The logging file id is trimmed, while the argument keeps its ${path} placeholder as
            // written.
            Assert.Equal("client-1.12.xml", d.Logging.File.Id);
            Assert.Equal("-Dlog4j.configurationFile=${path}", d.Logging.Argument);
            Assert.Null(d.AssetIndex);
            Assert.Equal("", d.MinecraftArguments);

            // Five game entries give four arguments, because the bare number 7 is dropped; a ruled
            // entry's value may be a single string or an array.
            Assert.Equal(4, d.GameArgs.Count);
            Assert.Equal("${auth_player_name}", d.GameArgs[1].Values[0]);
            Assert.True(d.GameArgs[2].Rules[0].Features["is_demo_user"]);
            Assert.Equal(new[] { "--width", "${resolution_width}" }, d.GameArgs[3].Values.ToArray());
            Assert.Equal(3, d.JvmArgs.Count);
            // The C# literal holds two backslashes, which JSON decodes to one, leaving the regex
            // ^10\.
            Assert.Equal("^10\\.", d.JvmArgs[0].Rules[0].OsVersion);
            Assert.Equal("windows", d.JvmArgs[0].Rules[0].OsName);

            // A natives-windows classifier in the name alone does not mark the library native.
            McLibrary lib = Assert.Single(d.Libraries);
            Assert.False(lib.IsNative);
            Assert.Equal("windows", lib.Rules[0].OsName);
        }

        [Fact]
        public void NeverReturnsNull()
        {
            McVersionDetail d = McVersionDetail.Parse(null);
            Assert.Empty(d.Libraries);
            Assert.Null(d.AssetIndex);
            // A JSON array rather than an object still parses into a detail with an empty Id.
            Assert.Equal("", McVersionDetail.Parse(McJson.Parse("[1]")).Id);
        }
    }
}
