/* Stand-in for xinput1_4.dll (XInputGetState, XInputEnable as src/XInput.cs imports them), built
 * as a shared object with exactly that file name. A try feeds it through the environment, read
 * on every call:
 *   GFX_PAD = "buttons,lt,rt,lx,ly,rx,ry" (decimal) means pad 0 is connected with that state;
 *   unset (or malformed) means not connected (1167, ERROR_DEVICE_NOT_CONNECTED).
 * The packet number grows whenever the state read differs from the previous one. */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

typedef struct { uint16_t wButtons; uint8_t bLeftTrigger, bRightTrigger; int16_t sThumbLX, sThumbLY, sThumbRX, sThumbRY; } XINPUT_GAMEPAD;
typedef struct { uint32_t dwPacketNumber; XINPUT_GAMEPAD Gamepad; } XINPUT_STATE;

static int enabled = 1;

unsigned XInputGetState(unsigned user, XINPUT_STATE *state)
{
	static XINPUT_GAMEPAD last;
	static uint32_t packet;
	const char *s = getenv("GFX_PAD");
	int v[7];
	XINPUT_GAMEPAD g;
	if (user != 0 || !s || sscanf(s, "%d,%d,%d,%d,%d,%d,%d", &v[0], &v[1], &v[2], &v[3], &v[4], &v[5], &v[6]) != 7)
		return 1167;
	g.wButtons = (uint16_t)v[0]; g.bLeftTrigger = (uint8_t)v[1]; g.bRightTrigger = (uint8_t)v[2];
	g.sThumbLX = (int16_t)v[3]; g.sThumbLY = (int16_t)v[4]; g.sThumbRX = (int16_t)v[5]; g.sThumbRY = (int16_t)v[6];
	if (!enabled) memset(&g, 0, sizeof g); /* disabled: reports a neutral pad, as XInput does */
	if (packet == 0 || memcmp(&g, &last, sizeof g) != 0) { last = g; packet++; }
	state->dwPacketNumber = packet;
	state->Gamepad = g;
	return 0;
}

void XInputEnable(int enable)
{
	enabled = enable != 0;
}
