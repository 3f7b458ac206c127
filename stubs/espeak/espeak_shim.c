/* Stands in for the espeak-ng library that 003_BingBongVoice (src/Espeak.cs) loads as "espeak-ng.dll".
   Debian's libespeak-ng 1.51, which this is linked against, answers espeak_Initialize and
   espeak_SetVoiceByName itself; it lacks espeak_TextToPhonemesWithTerminator, supplied here over its
   espeak_TextToPhonemes, with the terminator told from the punctuation that ended the clause. */
#include <string.h>
#include <espeak-ng/speak_lib.h>

const char *espeak_TextToPhonemesWithTerminator(const void **textptr, int textmode, int phonememode, int *terminator)
{
	const char *start = *textptr;
	const char *phonemes = espeak_TextToPhonemes(textptr, textmode, phonememode);
	const char *end = *textptr ? (const char *)*textptr : start + strlen(start);
	/* when text is left, espeak has already read the first character of the next clause */
	if (*textptr && end > start)
		while (--end > start && (*end & 0xC0) == 0x80) ;
	while (end > start && strchr(" \t\r\n\"')]", end[-1]))
		end--;
	switch (end > start ? end[-1] : 0) {
	case '.': *terminator = 0x80028; break;
	case '?': *terminator = 0x82028; break;
	case '!': *terminator = 0x8302D; break;
	case ',': *terminator = 0x41014; break;
	case ':': *terminator = 0x4001E; break;
	case ';': *terminator = 0x4101E; break;
	default: *terminator = 0;
	}
	return phonemes;
}
