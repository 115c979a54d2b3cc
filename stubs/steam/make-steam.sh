#!/usr/bin/env bash
# Stand-in for Steam, which is a host program and is not rebuilt: this script only lays out, under
# $HOME/Steam, the files Steam leaves for a signed-in player, and sets the two registry values the
# receiver reads (Mono keeps HKCU under ~/.mono/registry):
#   HKCU\Software\Valve\Steam                SteamPath  = $HOME/Steam
#   HKCU\Software\Valve\Steam\ActiveProcess  ActiveUser = 12345678
# Files: userdata/12345678/config/localconfig.vdf (three apps; Project Zomboid with launch options
# of its own), steamapps/libraryfolders.vdf, appmanifest_108600.acf, appmanifest_221100.acf,
# common/ProjectZomboid/projectzomboid.jar (a signed zombie/radio/devices/DeviceData.class) with
# the stand-in game, and common/DayZ with the DayZ stand-in game.
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
steam="$HOME/Steam"
account=12345678
mkdir -p "$steam/userdata/$account/config" "$steam/steamapps/common/ProjectZomboid" "$steam/steamapps/common/DayZ"

cat > "$steam/userdata/$account/config/localconfig.vdf" <<'VDF'
"UserLocalConfigStore"
{
	"Software"
	{
		"Valve"
		{
			"Steam"
			{
				"apps"
				{
					"108600"
					{
						"LastPlayed"		"1796000000"
						"LaunchOptions"		"-debug -cachedir=\"C:\\Zomboid Cache\""
					}
					"221100"
					{
						"LastPlayed"		"1796100000"
					}
					"440"
					{
						"LastPlayed"		"1795000000"
						"cloud"
						{
							"last_sync_state"		"synchronized"
						}
					}
				}
			}
		}
	}
	"friends"
	{
		"PersonaName"		"Stand-in Player"
	}
}
VDF

cat > "$steam/steamapps/libraryfolders.vdf" <<VDF
"libraryfolders"
{
	"0"
	{
		"path"		"$steam"
		"apps"
		{
			"108600"		"4000000000"
			"221100"		"20000000000"
		}
	}
}
VDF
for app in "108600 ProjectZomboid Project Zomboid" "221100 DayZ DayZ"; do
  read -r id folder name <<<"$app"
  printf '"AppState"\n{\n\t"appid"\t\t"%s"\n\t"name"\t\t"%s"\n\t"installdir"\t\t"%s"\n}\n' "$id" "$name" "$folder" \
    > "$steam/steamapps/appmanifest_$id.acf"
done

python3 - "$steam/steamapps/common/ProjectZomboid/projectzomboid.jar" <<'PY'
import sys, zipfile
with zipfile.ZipFile(sys.argv[1], "w") as jar:
    jar.writestr("META-INF/MANIFEST.MF", "Manifest-Version: 1.0\n\n")
    jar.writestr("META-INF/PROJECTZ.SF", "Signature-Version: 1.0\n\nName: zombie/radio/devices/DeviceData.class\nSHA-256-Digest: c3RhbmQtaW4=\n\n")
    jar.writestr("META-INF/PROJECTZ.EC", b"stand-in signature block")
    jar.writestr("zombie/radio/devices/DeviceData.class", b"\xca\xfe\xba\xbe stand-in class")
PY
cp "$here/../game/ProjectZomboid64.exe" "$steam/steamapps/common/ProjectZomboid/"
cp "$here/../game/DayZ_x64.exe" "$steam/steamapps/common/DayZ/"

registry="$HOME/.mono/registry/CurrentUser/software/valve/steam"
mkdir -p "$registry/activeprocess"
printf '<values>\n<value name="SteamPath"\ntype="string">%s</value>\n</values>\n' "$steam" > "$registry/values.xml"
printf '<values>\n<value name="ActiveUser"\ntype="int">%s</value>\n</values>\n' "$account" > "$registry/activeprocess/values.xml"
echo "Steam stand-in laid out in $steam (account $account)."
